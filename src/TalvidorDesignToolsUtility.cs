/*
 * Static helpers for a Rhino plug-in. They analyse Breps (face extraction, bottom and top faces,
 * the largest usable face, minimum-area oriented boxes, pocket and planarity checks), convert
 * curves to polylines, parse colours, load a label font, and serve a JSON payload to a web page
 * over a short-lived local HTTP listener. Most geometry helpers build on GetBrepFaces and
 * GetSurfaceSamplePoint. GetBoundingBox(brep, out, out) depends on GetBiggestSurface, and the size
 * and height helpers depend on that box. Several methods call MergeCoplanarFaces on the Brep they
 * are given, so they change the caller's geometry, and many read tolerances from
 * RhinoDoc.ActiveDoc, so an active document is needed. Most methods catch exceptions, show an
 * error dialog and return a fallback value instead of throwing.
 */
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using Alignment = AlvoZo.Alignment;

namespace AlvoZo
{
    /// <summary>
    /// Has only static members, so webUrls and currentDevType are shared by every caller in the
    /// process.
    /// </summary>
    class TalvidorDesignToolsUtility
    {
        /// <summary>
        /// Maps each DevType to a base site address. OpenTalvidor appends a path to the chosen
        /// entry, and RunServer treats every value as an allowed CORS origin.
        /// </summary>
        public static Dictionary<DevType, string> webUrls = new Dictionary<DevType, string>()
        {
            { DevType.DEV, "https://develop.platform.example" },
            { DevType.PROD, "https://my.platform.example" },
            { DevType.LAB, "https://lab.platform.example" }
        };

        /// <summary>
        /// Chooses which webUrls entry OpenTalvidor opens. A build whose assembly title marks it as
        /// the lab build ignores this value.
        /// </summary>
        public static DevType currentDevType = DevType.PROD;

        /// <summary>
        /// Must stay in ascending order, because GetNextListedHeight returns the first entry that
        /// is larger than its input.
        /// </summary>
        public static int[] thicknessList = { 12, 18, 24, 30, 36 };

        /// <summary>
        /// Scans thicknessList in order and returns the first entry strictly greater than val. For
        /// example, 5 gives 12, 18 gives 24, and 36 or more gives -1 because no entry is larger.
        /// </summary>
        public static int GetNextListedHeight(double val)
        {
            var nextHeight = -1;
            try
            {
                for (int i = 0; i < thicknessList.Length; i++)
                {
                    var listedThickness = thicknessList[i];
                    // The comparison is strict, so a value equal to an entry moves on to the next
                    // one. For example, 12 gives 18, not 12.
                    if (val < listedThickness)
                    {
                        nextHeight = listedThickness;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("一番低い高さの取得に失敗しました。" + "\n" + e.ToString(), "エラー");
            }
            return nextHeight;
        }

        /// <summary>
        /// Extrudes every face of srf, after coplanar faces are merged, along a straight line of
        /// length dist that starts at the area centroid of srf. It returns one Brep per face. On
        /// failure it shows a dialog and returns the extrusions made so far.
        /// </summary>
        public static List<Brep> CreateSolidExtrusion(Brep srf, Vector3d dir, double dist)
        {
            var breps = new List<Brep>();
            try
            {
                // If the area properties cannot be computed, reading Centroid throws, and the
                // catch block returns an empty list.
                var areaProperties = AreaMassProperties.Compute(srf);
                var center = areaProperties.Centroid;

                // Unitizing makes dist the real extrusion length. For example, dir (0,0,5) with
                // dist 18 gives a path of length 18, not 90.
                dir.Unitize();

                // Merges in place on the caller's Brep, so coplanar pieces become one face and
                // give one extrusion instead of several.
                srf.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                foreach (BrepFace face in srf.Faces)
                {
                    var extrudedBrep = face.CreateExtrusion(new LineCurve(center, center + dir * dist), cap: true);
                    breps.Add(extrudedBrep);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("押し出し面が作れませんでした。" + "\n" + e.ToString(), "エラー");
            }
            return breps;
        }

        /// <summary>
        /// Reports true when the Brep, after CancelObjectRotation has been run on it, has an inner
        /// face that faces downward, or any inner face with another inner face directly above it
        /// along +Z. Faces lying on the bounding box and steep faces are discarded first. Every
        /// check runs before the result is returned; there is no early exit.
        /// </summary>
        public static bool HasSidePocket(Brep brep, double tolerance = 0.001)
        {
            var hasSidePocket = false;

            // Works on the Brep that CancelObjectRotation produces, so later Z tests apply to that
            // Brep and not to the input as placed.
            var objectRotating = new Alignment.CancelObjectRotation(brep, null, null, RhinoDoc.ActiveDoc);
            objectRotating.Run();
            var rotatedBrep = objectRotating.GetBrep();

            // Merges the rotated Brep so that split coplanar faces count as one face in the tests
            // below.
            rotatedBrep.MergeCoplanarFaces(tolerance);
            var faceBreps = GetBrepFaces(rotatedBrep);

            // The world-aligned box of the rotated Brep. Faces whose sample point lies on its skin
            // are outer faces, not pocket faces.
            var bboxBrep = rotatedBrep.GetBoundingBox(true).ToBrep();

            // Runs backwards because faces are removed inside the loop. Removing at or after index
            // i leaves the lower indexes still to be visited unchanged.
            for (var i = faceBreps.Count - 1; i >= 0; i--)
            {
                var face = faceBreps[i];
                var faceCenter = GetSurfaceSamplePoint(face, tolerance);

                // Drops faces within 0.01 of the bounding box skin and faces whose normal has |Z|
                // below 0.5, i.e. tilted more than 60° from vertical. Only inner, mostly
                // horizontal faces remain. The normal is sampled at surface parameters (0.5, 0.5).
                if (bboxBrep.ClosestPoint(faceCenter).DistanceTo(faceCenter) < 0.01 ||
                    Math.Abs(Vector3d.Multiply(face.Faces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis)) < 0.5)
                {
                    faceBreps.Remove(face);
                    continue;
                }

                var normalZ = Vector3d.Multiply(face.Faces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis);
                // A kept face with normal (0,0,-1) gives -1, which is below -0.5. Any inner face
                // pointing downward is enough to set the result.
                if (normalZ < -0.5)
                {
                    hasSidePocket = true;
                }
            }

            foreach (var face in faceBreps)
            {
                var faceCenter = GetSurfaceSamplePoint(face);
                // Copies the kept faces without the current one and joins them, so the ray is
                // tested only against other faces, grouped into as few pieces as join allows.
                var otherFaceBreps = new List<Brep>(faceBreps);
                otherFaceBreps.Remove(face);
                if (otherFaceBreps.Count > 0)
                {
                    otherFaceBreps = Brep.JoinBreps(otherFaceBreps, 0.01).ToList();

                    // The ray goes straight up from a point on the face for 10000 units, so
                    // geometry farther above than that is never hit.
                    var ray = new LineCurve(faceCenter, faceCenter + Vector3d.ZAxis * 10000);
                    foreach (var otherFace in otherFaceBreps)
                    {
                        // Any intersection point means another inner face sits above this one, and
                        // that also counts as a side pocket.
                        Intersection.CurveBrep(ray, otherFace, 0.01, out var crvOverlaps, out var crvPts);
                        if (crvPts.Count() != 0)
                            hasSidePocket = true;
                    }
                }
            }

            return hasSidePocket;
        }

        /// <summary>
        /// Runs the same two checks as HasSidePocket on the Brep as placed, without
        /// CancelObjectRotation. Unlike HasSidePocket, it merges coplanar faces on the caller's own
        /// Brep.
        /// </summary>
        public static bool HasSidePocketWithoutObjectRotating(Brep brep, double tolerance = 0.001)
        {
            var hasSidePocket = false;

            brep.MergeCoplanarFaces(tolerance);
            var faceBreps = GetBrepFaces(brep);

            var bboxBrep = brep.GetBoundingBox(true).ToBrep();

            for (var i = faceBreps.Count - 1; i >= 0; i--)
            {
                var face = faceBreps[i];
                var faceCenter = GetSurfaceSamplePoint(face, tolerance);

                if (bboxBrep.ClosestPoint(faceCenter).DistanceTo(faceCenter) < 0.01 ||
                    Math.Abs(Vector3d.Multiply(face.Faces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis)) < 0.5)
                {
                    faceBreps.Remove(face);
                    continue;
                }

                var normalZ = Vector3d.Multiply(face.Faces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis);
                if (normalZ < -0.5)
                {
                    hasSidePocket = true;
                }
            }
            foreach (var face in faceBreps)
            {
                var faceCenter = GetSurfaceSamplePoint(face);
                var otherFaceBreps = new List<Brep>(faceBreps);
                otherFaceBreps.Remove(face);
                if (otherFaceBreps.Count > 0)
                {
                    otherFaceBreps = Brep.JoinBreps(otherFaceBreps, 0.01).ToList();

                    var ray = new LineCurve(faceCenter, faceCenter + Vector3d.ZAxis * 10000);
                    foreach (var otherFace in otherFaceBreps)
                    {
                        Intersection.CurveBrep(ray, otherFace, 0.01, out var crvOverlaps, out var crvPts);
                        if (crvPts.Count() != 0)
                            hasSidePocket = true;
                    }
                }
            }

            return hasSidePocket;
        }

        /// <summary>
        /// Reports true when a horizontal planar face between the lowest and highest Z of the world
        /// bounding box has another horizontal face above it. Faces count as horizontal when
        /// |normal·Z| &gt; 0.999, i.e. within about 2.6° of the Z axis. Faces at the top are used
        /// only as targets, and faces at the bottom are ignored.
        /// </summary>
        public static bool HasBackPocket(Brep brep, RhinoDoc doc)
        {
            var hasBackPocket = false;
            var joinedUpperSurfaces = new List<Brep>();
            var allFace = new List<Brep>();
            Box worldBbox;
            // The box is aligned to the world XY plane, so Z.Min and Z.Max are world heights
            // regardless of how the Brep is rotated.
            brep.GetBoundingBox(Rhino.Geometry.Plane.WorldXY, out worldBbox);

            var bottomSurfaces = new List<Brep>();
            var upperSurfaces = new List<Brep>();
            var XYFaces = new List<Brep>();
            // Faces are extracted from a duplicate, as in GetBrepFaces, so the caller's brep is not
            // changed.
            var duplicatedBrep = brep.DuplicateBrep();

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = duplicatedBrep.Faces.ExtractFace(brep.Faces[i].FaceIndex);
                if (face == null)    //納まり部材でFace得ようとするとなぜかわからんけどNULL出す
                {
                    face = brep.Faces[i].ToBrep();
                }
                // Accepts both upward- and downward-facing faces, because the absolute value of
                // the dot product is used. The face must also be planar.
                if (Math.Abs(Vector3d.Multiply(face.Surfaces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis)) > 0.999 && face.Surfaces[0].IsPlanar())
                {
                    var mass = AreaMassProperties.Compute(face);
                    // Faces at Z.Min go to bottomSurfaces and faces at Z.Max go to upperSurfaces.
                    // bottomSurfaces is never read afterwards.
                    if (Math.Abs(worldBbox.Z.Min - mass.Centroid.Z) < 0.1)
                        bottomSurfaces.Add(face);
                    else if (Math.Abs(worldBbox.Z.Max - mass.Centroid.Z) < 0.1)
                    {
                        upperSurfaces.Add(face);
                    }
                    else
                    {
                        // Intermediate faces are both ray targets (upperSurfaces) and ray sources
                        // (XYFaces).
                        upperSurfaces.Add(face);
                        {
                            XYFaces.Add(face);
                        }
                    }


                }
            }

            if (upperSurfaces.Count > 0)
            {
                // Joining merges neighbouring top and intermediate faces into fewer targets for
                // the rays below.
                joinedUpperSurfaces = Brep.JoinBreps(upperSurfaces, 0.01).ToList();
            }

            for (int i = 0; i < XYFaces.Count; i++)
            {
                var faceCenter = GetSurfaceSamplePoint(XYFaces[i]);
                // The ray starts 0.1 above the sample point. The source face is itself in the
                // joined targets, and a ray starting on it would always report a hit.
                var ray = new LineCurve(faceCenter + Vector3d.ZAxis * 0.1, faceCenter + Vector3d.ZAxis * 10000);
                for (int j = 0; j < joinedUpperSurfaces.Count; j++)
                {
                    var otherFace = joinedUpperSurfaces[j];
                    Rhino.Geometry.Intersect.Intersection.CurveBrep(ray, otherFace, 0.01, out var crvOverlaps, out var crvPts);
                    if (crvPts.Count() != 0)
                    {
                        hasBackPocket = true;
                    }
                }
                
                // Also tests the same ray against each other intermediate face on its own, without
                // joining.
                for (int j = 0; j < XYFaces.Count; j++)
                {
                    var otherFace = XYFaces[j];
                    var otherFaceCenter = GetSurfaceSamplePoint(otherFace);
                    // Skips the source face itself and any face with the same sample point.
                    // GetSurfaceSamplePoint can return a random point, so this equality rarely holds
                    // for separate faces.
                    if (i == j || faceCenter == otherFaceCenter)
                        continue;
                    Rhino.Geometry.Intersect.Intersection.CurveBrep(ray, otherFace, 0.01, out var crvOverlaps, out var crvPts);
                    if (crvPts.Count() != 0)
                        hasBackPocket = true;
                }
            }
            return hasBackPocket;
        }

        /// <summary>
        /// Returns one Brep per face, extracted from a duplicate so the caller's Brep keeps its
        /// faces. If an exception is thrown, the faces gathered so far are returned after the
        /// dialog.
        /// </summary>
        public static List<Brep> GetBrepFaces(Brep inputBrep)
        {
            var duplicatedBrep = inputBrep.Duplicate() as Brep;

            var faceList = duplicatedBrep.Faces;

            var faceBreps = new List<Brep>();

            try
            {
                foreach (var face in faceList)
                {
                    var faceBrep = faceList.ExtractFace(face.FaceIndex);
                    if (faceBrep == null)    //納まり部材でFace得ようとするとなぜかわからんけどNULL出す
                    {
                        // face.Brep is the parent of the face, i.e. the whole duplicated Brep, so
                        // this fallback adds a Brep with all faces and not just this one.
                        faceBrep = face.Brep;
                    }

                    faceBreps.Add(faceBrep);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材から面を取得できませんでした。" + "\n" + e.ToString(), "エラー");
            }

            return faceBreps;
        }

        /// <summary>
        /// Returns true when every face is either nearly perpendicular to the largest usable face
        /// (|dot| ≤ 0.1) or planar within 0.1. The first face that is both curved and not
        /// perpendicular returns false. For example, the cut sides of a flat board pass as
        /// perpendicular, and its top passes as planar.
        /// </summary>
        public static bool IsBrepPlanar(Brep brep)
        {
            try
            {
                // The faces are extracted before GetBiggestSurface merges coplanar faces on the
                // same Brep, so this list reflects the unmerged faces.
                var faces = GetBrepFaces(brep);
                var biggestFace = GetBiggestSurface(brep);

                foreach (var face in faces)
                {
                    // Normals come from surface parameters (0.5, 0.5) of each face's underlying
                    // surface, not from a point picked on the trimmed face.
                    if (Math.Abs(Vector3d.Multiply(face.Surfaces[0].NormalAt(0.5, 0.5), biggestFace.Surfaces[0].NormalAt(0.5, 0.5))) <= 0.1 || face.Surfaces[0].IsPlanar(0.1))
                        continue;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材が平らかどうか確認できませんでした。" + "\n" + e.ToString(), "エラー");
                return false;
            }
        }

        /// <summary>
        /// Same test as IsBrepPlanar, but compares each face with the bottom face from
        /// GetBottomSurface. Faces that are null, invalid, or have an area below 1e-6, NaN or
        /// infinity are skipped instead of failing the test. It returns false when no bottom face
        /// is found.
        /// </summary>
        public static bool IsBrepPlanarWRTBottomSurface(Brep brep)
        {
            try
            {
                var faces = GetBrepFaces(brep);
                var tops = new List<Brep>();
                var topHeights = new List<double>();
                // GetBottomSurface merges coplanar faces on brep in place, after faces was already
                // extracted from the unmerged Brep.
                var bottomFace = GetBottomSurface(RhinoDoc.ActiveDoc, brep, out tops, out topHeights);
                if (bottomFace == null)
                {
                    return false;
                }

                if (bottomFace.Surfaces == null || bottomFace.Surfaces.Count == 0)
                {
                    return false;
                }

                var bottomNormal = bottomFace.Surfaces[0].NormalAt(0.5, 0.5);
                int faceCount = 0;

                foreach (var face in faces)
                {
                    faceCount++;

                    // Null check and validation
                    if (face == null || !face.IsValid || face.Surfaces == null || face.Surfaces.Count == 0 || face.Faces.Count == 0 || !face.Faces[0].IsValid)
                    {
                        continue;
                    }

                    // Check if face has valid area
                    double faceArea = 0;
                    try
                    {
                        // GetArea is wrapped separately so that one bad face is skipped and does
                        // not end the whole check through the outer catch.
                        faceArea = face.GetArea();
                    }
                    catch
                    {
                        continue;
                    }

                    // Skip invalid or very small faces
                    if (double.IsNaN(faceArea) || double.IsInfinity(faceArea) || faceArea < 1e-6)
                    {
                        continue;
                    }

                    var surface = face.Surfaces[0];
                    // A face passes when it is within about 84° to 96° of the bottom normal (|dot|
                    // ≤ 0.1) or is planar within 0.1. Only a curved face that is not perpendicular
                    // returns false.
                    if (Math.Abs(Vector3d.Multiply(surface.NormalAt(0.5, 0.5), bottomFace.Surfaces[0].NormalAt(0.5, 0.5))) <= 0.1 || surface.IsPlanar(0.1))
                        continue;

                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材が平らかどうか確認できませんでした。" + "\n" + e.ToString(), "エラー");
                return false;
            }
        }

        /// <summary>
        /// Returns a point meant to lie on the Brep's first face. It starts from the area centroid,
        /// or the bounding box centre if area properties fail. For a planar first face it moves to
        /// a random point along a cut line through that face, because the centroid of an L- or
        /// U-shaped face can fall outside the face. For a non-planar first face the centroid is
        /// returned as is.
        /// </summary>
        public static Point3d GetSurfaceSamplePoint(Brep brep, double tolerance = 0.001)
        {
            var massProperty = AreaMassProperties.Compute(brep);
            Point3d brepPoint;
            if (massProperty == null)
            {
                brepPoint = brep.GetBoundingBox(true).Center;
            }
            else
            {
                brepPoint = massProperty.Centroid;
            }

            // Only the first face is examined, so for a multi-face Brep the cut uses that face's
            // orientation.
            if (brep.Faces[0].IsPlanar())
            {
                var normal = -brep.Faces[0].NormalAt(0.5, 0.5);

                var plane = new Plane(brepPoint, normal);

                // Plane(origin, x, y) puts the face normal on the new X axis. The cutting plane
                // therefore contains the normal, stands across the face and meets it in a line
                // through the start point.
                plane = new Plane(brepPoint, plane.ZAxis, plane.XAxis);

                Intersection.BrepPlane(brep, plane, tolerance, out var crvOverlaps, out var crvPts);

                // When the cut finds no curve, the centroid or box centre is returned unchanged.
                if (crvOverlaps.Length == 0)
                    return brepPoint;

                var line = crvOverlaps[0];

                var random = new Random();

                // NextDouble lies in [0, 1), so the point lies between 10% and 90% of the cut
                // line's length and stays away from its ends. For example, 0.5 gives 0.5 × 0.8 +
                // 0.1 = 0.5, the midpoint. Repeated calls can return different points.
                brepPoint = line.PointAtNormalizedLength(random.NextDouble() * 0.8 + 0.1);
            }
            return brepPoint;
        }

        /// <summary>
        /// Finds the faces whose bounding box centre is within 0.1 of the Brep's minimum Z, joins
        /// them, and returns the first joined piece as the bottom face. It also reports mostly
        /// horizontal faces that are neither at the bottom nor within 0.1 of the top as tops, with
        /// their depths below the top. It returns null when no bottom face exists or on error. The
        /// doc argument is not read.
        /// </summary>
        public static Brep GetBottomSurface(RhinoDoc doc, Brep brep, out List<Brep> tops, out List<double> topHeights)
        {
            // The box is taken before merging. Merging coplanar faces does not change the extents,
            // so the Z limits stay valid.
            var boudingbox = brep.GetBoundingBox(true);
            // Merges coplanar faces on the caller's Brep in place, so a bottom made of several
            // coplanar pieces is usually found as one face.
            brep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            var faces = GetBrepFaces(brep);

            Brep bottomFace = null;

            var bottomList = new List<Brep>();
            var topList = new List<Brep>();

            tops = new List<Brep>();
            topHeights = new List<double>();

            try
            {
                // Iterate through faces of the Brep
                for (int i = 0; i < faces.Count; i++)
                {
                    var face = faces[i];
                    if (face == null || face.Surfaces == null || face.Surfaces.Count == 0)
                        continue;

                    var faceBB = face.GetBoundingBox(true);

                    // Faces at the bottom of the bounding box, or horizontal faces below the top
                    if (Math.Abs(boudingbox.Min.Z - faceBB.Center.Z) < 0.1)
                    {
                        // Only the face's bounding box centre is tested, so a vertical face is a
                        // bottom face only if its Z extent is centred within 0.1 of the minimum.
                        bottomList.Add(face);
                    }
                    else if (Math.Abs(Vector3d.Multiply(face.Surfaces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis)) > 0.5)
                    {
                        // Faces within 0.1 of the maximum Z are left out, so the outer top surface
                        // is never reported as a top; only stepped-down faces are.
                        if (Math.Abs(boudingbox.Max.Z - faceBB.Center.Z) > 0.1)
                        {
                            topList.Add(face);
                        }
                    }
                }

                // With no bottom face, the method returns null and tops stays empty.
                if (bottomList.Count == 0)
                {
                    return null;
                }

                // If joining yields several pieces, only the first is returned. If it yields none,
                // indexing throws and the catch block returns null.
                bottomFace = Brep.JoinBreps(bottomList, 0.01)[0];
                if (bottomFace == null) return null;

                //Tops
                if (topList.Count > 0)
                {
                    var bottomCenter = AreaMassProperties.Compute(bottomFace).Centroid;

                    tops = Brep.JoinBreps(topList, 0.01).ToList();
                    topHeights = new List<double>();

                    foreach (var top in tops)
                    {
                        var topMass = AreaMassProperties.Compute(top);
                        if (topMass != null)
                        {
                            var topCenter = topMass.Centroid;
                            // Stores the depth below the top, truncated to two decimals. For
                            // example, max Z 24 and a top centroid Z of 11.987 give 12.013 × 100 =
                            // 1201.3, truncated to 1201, so 12.01. A top whose area properties
                            // fail gets no height, so topHeights can be shorter than tops.
                            var height = Math.Truncate((boudingbox.Max.Z - topCenter.Z) * 100) / 100;
                            topHeights.Add(height);
                        }
                    }
                }

                return bottomFace;

            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("底面を取得できませんでした。" + "\n" + e.ToString(), "エラー");
                return null;
            }

        }

        /// <summary>
        /// Variant of GetBottomSurface that uses only planar faces and area centroids, prefers the
        /// largest face at the minimum Z, and otherwise falls back to the lowest of the four
        /// largest planar faces. It writes progress lines to the command line and adds the chosen
        /// bottom face to the active document as a new object before returning it.
        /// </summary>
        public static Brep GetBottomSurfaceNew(RhinoDoc doc, Brep brep, out List<Brep> tops, out List<double> topHeights)
        {
            tops = new List<Brep>();
            topHeights = new List<double>();

            try
            {
                var boundingBox = brep.GetBoundingBox(true);
                brep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                var faces = GetBrepFaces(brep);

                if (faces.Count == 0)
                {
                    RhinoApp.WriteLine("Face Count NULL");
                    return null;
                }

                var planarFaces = new List<(Brep brep, double area, double centroidZ)>();
                var bottomCandidates = new List<(Brep brep, double area, double centroidZ)>();
                var topCandidates = new List<Brep>();

                // Collect all planar faces with their properties
                int faceIndex = 0;
                foreach (var face in faces)
                {
                    faceIndex++;
                    if (face == null || face.Surfaces == null || face.Surfaces.Count == 0)
                    {
                        RhinoApp.WriteLine($"Face Surfaces are null: {faceIndex}");
                        continue;
                    }

                    // Non-planar faces are skipped entirely, so they can be neither the bottom nor
                    // a top.
                    if (!face.Faces[0].IsPlanar())
                    {
                        RhinoApp.WriteLine($"Face is not planar: {faceIndex}");
                        continue;
                    }

                    var faceBB = face.GetBoundingBox(true);
                    var area = face.GetArea();
                    var centroidZ = faceBB.Center.Z;

                    // Get more accurate centroid Z if available
                    var mass = AreaMassProperties.Compute(face);
                    // The area centroid replaces the bounding box centre when available. For a
                    // tilted face the two Z values can differ.
                    if (mass != null)
                    {
                        centroidZ = mass.Centroid.Z;
                    }

                    var faceData = (face, area, centroidZ);
                    planarFaces.Add(faceData);
                    RhinoApp.WriteLine($"Planar Face Added: {faceIndex}, centroidZ: {centroidZ}");

                    // Check if face is at the bottom
                    if (Math.Abs(boundingBox.Min.Z - centroidZ) < 0.1)
                    {
                        bottomCandidates.Add(faceData);
                        RhinoApp.WriteLine($"Bottom Candidate Added: {faceIndex}");
                    }
                    // Check if face is a top face
                    else if (Math.Abs(face.Faces[0].NormalAt(0.5, 0.5).Z) > 0.5)
                    {
                        if (Math.Abs(boundingBox.Max.Z - centroidZ) > 0.1)
                        {
                            topCandidates.Add(face);
                            RhinoApp.WriteLine($"Top Candidate Added: {faceIndex}");
                        }
                    }
                }

                RhinoApp.WriteLine($"Total Planar Faces: {planarFaces.Count}");
                RhinoApp.WriteLine($"Bottom Candidates: {bottomCandidates.Count}");

                // Select the best bottom face: the largest face at Min.Z, or a fallback if none at bottom
                Brep bottomFace = null;
                if (bottomCandidates.Count > 0)
                {
                    // Prefer faces at the bottom, select the largest one if multiple
                    RhinoApp.WriteLine("Using Method 1: Position-based selection");
                    // Among several faces at the minimum Z, the one with the largest area wins.
                    bottomFace = bottomCandidates.OrderByDescending(f => f.area).First().brep;
                }
                else if (planarFaces.Count > 0)
                {
                    // If no planar face is at the bottom, use area + lowest Z as fallback
                    RhinoApp.WriteLine("Using Method 2: Fallback - area + lowest Z");
                    // Used only when no planar face is within 0.1 of the minimum Z. For example,
                    // with planar areas 400 (Z 10), 400 (Z 2), 50 (Z 1), 30 (Z 6) and 20 (Z 0.5),
                    // the four largest are the first four, and the one at Z 1 is returned.
                    bottomFace = planarFaces
                        .OrderByDescending(f => f.area)
                        .Take(4)  // Consider largest 4 faces
                        .OrderBy(f => f.centroidZ)  // From them, pick lowest Z as bottom
                        .First().brep;
                }

                if (bottomFace == null)
                {
                    RhinoApp.WriteLine("Bottom Face is NULL");
                    return null;
                }

                // Process top faces
                if (topCandidates.Count > 0)
                {
                    // Guards against JoinBreps returning null by using an empty list. Heights are
                    // computed as in GetBottomSurface.
                    tops = Brep.JoinBreps(topCandidates, 0.01)?.ToList() ?? new List<Brep>();

                    foreach (var top in tops)
                    {
                        var topMass = AreaMassProperties.Compute(top);
                        if (topMass != null)
                        {
                            var topCenter = topMass.Centroid;
                            var height = Math.Truncate((boundingBox.Max.Z - topCenter.Z) * 100) / 100;
                            topHeights.Add(height);
                        }
                    }
                }
                RhinoApp.WriteLine("Adding bot face here");
                // Adds the bottom face to the active document and redraws, so every call leaves a
                // visible object in the model.
                RhinoDoc.ActiveDoc.Objects.Add(bottomFace);
                RhinoDoc.ActiveDoc.Views.Redraw();

                return bottomFace;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("底面を取得できませんでした。" + "\n" + e.ToString(), "エラー");
                return null;
            }
        }


        /// <summary>
        /// Picks a face to treat as the main face. Faces are sorted by area, largest first. For
        /// each planar face, a ray is cast from it through the Brep, and the face is accepted when
        /// the first returned hit lands on a face whose normal is parallel to the ray. A non-planar
        /// face is replaced by a single planar patch built from its boundary, if one can be made.
        /// If none qualifies, the largest face is returned; on error, null is returned.
        /// </summary>
        public static Brep GetBiggestSurface(Brep inputBrep)
        {
            try
            {
                inputBrep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                // Merges coplanar faces on the caller's Brep in place, then sorts a copy of its
                // faces by area, largest first.
                var faceList = GetBrepFaces(inputBrep).OrderBy(brep => brep.GetArea()).Reverse().ToList();
                var facesBeforeSwap = new List<Brep>(faceList);

                if (facesBeforeSwap.Count > 1)
                {
                    var areaDifference = Math.Abs(faceList[0].GetArea() - faceList[1].GetArea());
                    var faceListItem0 = facesBeforeSwap[0];
                    var faceListItem1 = facesBeforeSwap[1];

                    var firstCentroid = AreaMassProperties.Compute(faceListItem0).Centroid;
                    var secondCentroid = AreaMassProperties.Compute(faceListItem1).Centroid;

                    // If the two largest areas differ by less than 0.1 and the larger one lies
                    // higher, they are swapped so the lower face is tried first. For example, the
                    // equal top and bottom of a board put the bottom first.
                    if (firstCentroid.Z > secondCentroid.Z && areaDifference < 0.1)
                    {
                        faceList[0] = faceListItem1;
                        faceList[1] = faceListItem0;
                    }
                }

                for (var i = 0; i < faceList.Count; i++)
                {
                    var face = faceList[i];
                    var surface = face.Faces[0];

                    if (surface.IsPlanar())
                    {
                        var samplePoint = GetSurfaceSamplePoint(face);
                        // Uses the face normal at the sample point rather than at a fixed
                        // parameter, so the ray starts on the face itself.
                        face.ClosestPoint(samplePoint, out var closestPoint, out var ci, out var t1, out var t2, 10, out var normal);

                        // The reversed normal is the ray direction. If the face normal points out
                        // of the solid, the ray goes into the material.
                        normal *= -1;

                        // This box is aligned to a plane through the sample point and is used only
                        // as a second ray target below.
                        inputBrep.GetBoundingBox(new Rhino.Geometry.Plane(samplePoint, -normal), out var planeBBox);

                        // The ray starts 0.1 along the direction so the source face is not hit at
                        // its own start point. It reaches 100000 units.
                        var ray = new LineCurve(samplePoint + normal * 0.1, samplePoint + normal * 100000);

                        var planeBBoxBrep = planeBBox.ToBrep();
                        if (planeBBoxBrep == null) continue;

                        Intersection.CurveBrep(ray, inputBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out var _, out var brepHits);
                        Intersection.CurveBrep(ray, planeBBoxBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out var _, out var bboxHits);

                        // A ray that hits neither the Brep nor the plane-aligned box skips this
                        // face.
                        if (bboxHits.Length == 0 || brepHits.Length == 0) continue;

                        inputBrep.ClosestPoint(brepHits[0], out var cc, out var ci_, out var t1_, out var t2_, 10, out var hitNormal);

                        // The face is accepted only when the normal at the first hit agrees with
                        // the ray direction within dot 0.99, about 8°. For a slab with a parallel
                        // opposite face, the dot is 1.
                        if (Vector3d.Multiply(normal, hitNormal) <= 0.99) continue;

                        return face;
                    }
                    else
                    {
                        // A non-planar face is accepted only if its outer and inner boundary
                        // polylines form exactly one planar Brep. That patch, not the face, is
                        // returned.
                        var planarPatches = Brep.CreatePlanarBreps(GetPolylineCurvesFromBrep(face, true, true), 0.01);
                        if (planarPatches != null && planarPatches.Length == 1)
                            return planarPatches[0];
                    }
                }

                // When no face passes, the largest face is returned, after any swap. An empty face
                // list makes this index throw, and the catch block returns null.
                return faceList[0];
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("最大の面を取得できませんでした。" + "\n" + e.ToString(), "エラー");
                return null;
            }


        }
        /// <summary>
        /// Same as GetBiggestSurface, but the scan starts at faceIndex, so the faceIndex largest
        /// faces are never tried. For example, faceIndex 1 skips the largest face and tries from
        /// the second. A negative index makes the first list access throw, and the method returns
        /// null.
        /// </summary>
        public static Brep GetBiggestSurfaceWithIndex(Brep inputBrep, int faceIndex = 0)
        {
            try
            {
                inputBrep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                var faceList = GetBrepFaces(inputBrep).OrderBy(brep => brep.GetArea()).Reverse().ToList();
                var facesBeforeSwap = new List<Brep>(faceList);

                if (facesBeforeSwap.Count > 1)
                {
                    var areaDifference = Math.Abs(faceList[0].GetArea() - faceList[1].GetArea());
                    var faceListItem0 = facesBeforeSwap[0];
                    var faceListItem1 = facesBeforeSwap[1];

                    var firstCentroid = AreaMassProperties.Compute(faceListItem0).Centroid;
                    var secondCentroid = AreaMassProperties.Compute(faceListItem1).Centroid;

                    if (firstCentroid.Z > secondCentroid.Z && areaDifference < 0.1)
                    {
                        faceList[0] = faceListItem1;
                        faceList[1] = faceListItem0;
                    }
                }

                for (var i = faceIndex; i < faceList.Count; i++)
                {
                    var face = faceList[i];
                    var surface = face.Faces[0];

                    if (surface.IsPlanar())
                    {
                        var samplePoint = GetSurfaceSamplePoint(face);
                        face.ClosestPoint(samplePoint, out var closestPoint, out var ci, out var t1, out var t2, 10, out var normal);

                        normal *= -1;

                        inputBrep.GetBoundingBox(new Rhino.Geometry.Plane(samplePoint, -normal), out var planeBBox);

                        var ray = new LineCurve(samplePoint + normal * 0.1, samplePoint + normal * 100000);

                        var planeBBoxBrep = planeBBox.ToBrep();
                        if (planeBBoxBrep == null) continue;

                        Intersection.CurveBrep(ray, inputBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out var _, out var brepHits);
                        Intersection.CurveBrep(ray, planeBBoxBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out var _, out var bboxHits);

                        if (bboxHits.Length == 0 || brepHits.Length == 0) continue;

                        inputBrep.ClosestPoint(brepHits[0], out var cc, out var ci_, out var t1_, out var t2_, 10, out var hitNormal);

                        if (Vector3d.Multiply(normal, hitNormal) <= 0.99) continue;

                        return face;
                    }
                    else
                    {
                        var planarPatches = Brep.CreatePlanarBreps(GetPolylineCurvesFromBrep(face, true, true), 0.01);
                        if (planarPatches != null && planarPatches.Length == 1)
                            return planarPatches[0];
                    }
                }

                // Fall back to the face at the requested index
                if (faceIndex >= 0 && faceIndex < faceList.Count)
                    return faceList[faceIndex];

                // Reached only when faceIndex is beyond the list, which gives the largest face
                // instead.
                return faceList[0];
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("最大の面を取得できませんでした。" + "\n" + e.ToString(), "エラー");
                return null;
            }
        }

        /// <summary>
        /// Returns the surface frame at parameters (0.5, 0.5). If FrameAt throws, the world XY
        /// plane is returned after a dialog.
        /// </summary>
        public static Plane GetSurfacePlane(Surface srf)
        {
            var plane = Plane.WorldXY;
            try
            {
                _ = srf.FrameAt(0.5, 0.5, out plane);
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("サーフェスから作業平面を作れませんでした。" + "\n" + e.ToString(), "エラー");
            }
            return plane;
        }

        /// <summary>
        /// Finds a small oriented box around brep by trying one direction per segment of the main
        /// face's outer edge. For each direction, the box is aligned to a plane through the face
        /// centroid with X along that segment and Y across it in the face, and the box with the
        /// smallest surface area is kept. The X and Y directions of the winning box are returned.
        /// When srf is not given, GetBiggestSurface supplies it, which also merges coplanar faces
        /// on brep.
        /// </summary>
        public static Box GetBoundingBox(Brep brep, out Vector3d directionX, out Vector3d directionY, Brep srf = null)
        {
            try
            {
                if (srf == null)
                    srf = GetBiggestSurface(brep);
                // Joins the outer naked edges, takes the longest joined curve and rebuilds it with
                // 10 points at degree 1. This gives 9 straight segments, so 9 directions are
                // tried.
                var outerEdge = Curve.JoinCurves(srf.DuplicateNakedEdgeCurves(true, false)).OrderBy(crv => crv.GetLength()).Reverse().ToArray()[0].Rebuild(10, 1, false);

                var minArea = Double.PositiveInfinity;

                Box bbox = new Box();
                Vector3d dirFinalX = new Vector3d();
                Vector3d dirFinalY = new Vector3d();

                var centroid = AreaMassProperties.Compute(srf).Centroid;

                for (var i = 0; i < outerEdge.Points.Count - 1; i++)
                {
                    var p0 = outerEdge.Points[i].Location;
                    var p1 = outerEdge.Points[i + 1].Location;

                    var edgeDir = new Vector3d(p1 - p0);
                    edgeDir.Unitize();

                    var normal = srf.Surfaces[0].NormalAt(0.5, 0.5);
                    // The underlying surface normal is negated unless the face is reversed. This
                    // only decides which way perpDir points after the rotation, not the size of
                    // any box.
                    if (!srf.Faces[0].OrientationIsReversed)
                        normal *= -1;

                    var perpDir = new Vector3d(edgeDir);
                    // Rotating the edge direction 90° about the normal gives a direction in the
                    // face plane that is perpendicular to the edge.
                    perpDir.Rotate(Math.PI / 2, normal);

                    var edgePlane = new Plane(centroid, edgeDir, perpDir);

                    var edgeBox = TalvidorDesignToolsUtility.GetBoundingBox(brep, edgePlane);

                    // Box.Area is the box's surface area. Ties keep the earlier segment because
                    // the comparison is strict.
                    if (minArea > edgeBox.Area)
                    {
                        minArea = edgeBox.Area;
                        bbox = edgeBox;

                        dirFinalX = edgeDir;
                        dirFinalY = perpDir;
                    }
                }

                directionX = dirFinalX;
                directionY = dirFinalY;

                return bbox;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材と方向からバウンディングボックスが作れませんでした。" + "\n" + e.ToString(), "エラー");
            }

            // On error, callers receive zero direction vectors and a default Box.
            directionX = Vector3d.Zero;
            directionY = Vector3d.Zero;

            return new Box();
        }

        /// <summary>
        /// Returns the bounding box of brep aligned to plane, or a default Box if the call throws.
        /// </summary>
        public static Box GetBoundingBox(Brep brep, Plane plane)
        {
            Box bbox = new Box();
            try
            {
                _ = brep.GetBoundingBox(plane, out bbox);
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材からバウンディングボックスが作れませんでした。" + "\n" + e.ToString(), "エラー");
            }
            return bbox;
        }

        /// <summary>
        /// Returns one world-aligned box per Brep, in input order. If an exception escapes a call,
        /// the boxes made so far are returned after the dialog.
        /// </summary>
        public static List<Box> WrapBoundingBoxes(List<Brep> breps)
        {
            var boundingBoxes = new List<Box>();
            try
            {
                foreach (var brep in breps)
                {
                    var boundingBox = WrapBoundingBox(brep);
                    boundingBoxes.Add(boundingBox);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("バウンディングボックスが作れませんでした。" + "\n" + e.ToString(), "エラー");
            }
            return boundingBoxes;
        }

        public static Box WrapBoundingBox(Brep brep)
        {
            Box bbox = new Box();
            try
            {
                // The box is computed on a duplicate, so brep itself is never passed to
                // GetBoundingBox.
                var duplicatedBrep = brep.Duplicate() as Brep;
                _ = duplicatedBrep.GetBoundingBox(Rhino.Geometry.Plane.WorldXY, out bbox);
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("バウンディングボックスが作れませんでした。" + "\n" + e.ToString(), "エラー");
            }
            return bbox;
        }

        /// <summary>
        /// The Z length in the box's own plane, which is world height only for a world-aligned box.
        /// </summary>
        public static double GetBoxHeight(Box box)
        {
            return box.Z.Length;
        }

        /// <summary>
        /// The extent of the mesh along world Z, from its world-aligned bounding box.
        /// </summary>
        public static double GetMeshHeight(Mesh mesh)
        {
            var bbox = mesh.GetBoundingBox(true);
            return bbox.Max.Z - bbox.Min.Z;
        }

        /// <summary>
        /// With xyPlane false, returns the Z extent of the minimum-area oriented box, i.e. the size
        /// along the main face's normal. With xyPlane true, returns the world Z extent. It returns
        /// -1 only when an exception reaches this method's own catch block.
        /// </summary>
        public static double GetBrepHeight(Brep brep, bool xyPlane = false)
        {
            var height = -1.0;
            try
            {
                if (xyPlane == false)
                {
                    // This path goes through GetBiggestSurface and so merges coplanar faces on
                    // brep in place.
                    height = GetBoundingBox(brep, out Vector3d _, out Vector3d _).Z.Length;
                }
                else
                {
                    var bbox = brep.GetBoundingBox(true);
                    height = bbox.Max.Z - bbox.Min.Z;
                }

            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材の高さの取得に失敗しました。" + "\n" + e.ToString(), "エラー");
            }
            return height;
        }

        /// <summary>
        /// Returns the X, Y and Z extents of the oriented box from GetBoundingBox, so X and Y
        /// follow the chosen edge direction and not world axes.
        /// </summary>
        public static Vector3d GetBrepSize(Brep brep)
        {
            try
            {
                var bbox = GetBoundingBox(brep, out Vector3d _, out Vector3d _);

                return new Vector3d(bbox.X.Length, bbox.Y.Length, bbox.Z.Length);
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材のサイズの取得に失敗しました。" + "\n" + e.ToString(), "エラー");
                return Vector3d.Zero;
            }
        }

        /// <summary>
        /// Reads the Brep from each ObjRef and applies the list overload.
        /// </summary>
        public static bool ValidateBrepsDifferentThickness(List<ObjRef> objRefs, out double thickness)
        {
            var breps = new List<Brep>();
            foreach (var objRef in objRefs)
            {
                var brep = objRef.Brep();
                breps.Add(brep);
            }

            return ValidateBrepsDifferentThickness(breps, out thickness);
        }

        /// <summary>
        /// Returns true when every Brep has the same world Z extent after rounding to two decimals.
        /// thickness is that shared height, or -1 for an empty list. On a mismatch it returns false
        /// with thickness set to the first height. For example, 18.004 and 17.996 both round to
        /// 18.00 and pass, while 18.004 and 18.006 give 18.00 and 18.01 and fail.
        /// </summary>
        public static bool ValidateBrepsDifferentThickness(List<Brep> breps, out double thickness)
        {
            thickness = -1;
            foreach (var brep in breps)
            {
                var bbox = brep.GetBoundingBox(true);
                var h = Math.Round(bbox.Max.Z - bbox.Min.Z, 2);
                // -1 marks "no height yet". A real extent is never negative, so the first Brep
                // always sets it.
                if (thickness == -1)
                {
                    thickness = h;
                }
                else if (thickness != h)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when no Brep's world Z extent exceeds thresh, and true for an empty list. A
        /// height equal to thresh passes.
        /// </summary>
        public static bool ValidateBrepsThickness(List<Brep> breps, double thresh)
        {
            try
            {
                foreach (var brep in breps)
                {
                    // GetBrepHeight returns -1 if it fails, and -1 never exceeds a non-negative
                    // thresh.
                    var height = GetBrepHeight(brep, true);
                    if (height > thresh)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("部材の厚さのバリデーションに失敗しました。" + "\n" + e.ToString(), "エラー");
                return false;
            }
        }

        /// <summary>
        /// Returns true when every Brep has a bottom face whose bounding box centre lies within
        /// ±thresh of world Z = 0. A Brep without a bottom face fails the whole check.
        /// </summary>
        public static bool ValidateBrepsBottomHeight(List<Brep> breps, double thresh)
        {
            try
            {
                foreach (var brep in breps)
                {
                    var tops = new List<Brep>();
                    var topHeights = new List<double>();
                    // GetBottomSurface merges coplanar faces on each Brep in place, so validating
                    // also changes the input geometry.
                    var bottom = GetBottomSurface(RhinoDoc.ActiveDoc, brep, out tops, out topHeights);
                    if (bottom == null)
                    {
                        return false;
                    }
                    if (Math.Abs(bottom.GetBoundingBox(true).Center.Z) > thresh)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("底面高さのバリデーションに失敗しました。" + "\n" + e.ToString(), "エラー");
                return false;
            }
        }

        /// <summary>
        /// Converts a curve to a polyline that keeps its corners. The curve is split at every point
        /// where it is not G-smooth, each piece is converted to a polyline with the document
        /// tolerances, and the pieces are joined again. The first joined curve is returned, or an
        /// empty PolylineCurve on error.
        /// </summary>
        public static PolylineCurve ConvertToPolyline(Curve crv)
        {
            try
            {
                var splitCrvs = new List<Curve>();

                var splitPoints = new List<double>();

                var t0 = crv.Domain.Min;
                var t1 = crv.Domain.Max;

                var next = true;
                while (next)
                {
                    var t = 0.0;
                    // Each call searches from t0 to the end of the domain. When a kink is found,
                    // t0 moves to it, so the next call looks beyond it.
                    next = crv.GetNextDiscontinuity(Continuity.Gsmooth_continuous, t0, t1, out t);
                    // Guards against an unset or invalid parameter from the search by replacing it
                    // with 0.
                    if (!RhinoMath.IsValidDouble(t))
                        t = 0;

                    if (next)
                    {
                        t0 = t;
                        splitPoints.Add(t);
                    }
                }

                // A curve with no kinks gives an empty split list, and the whole curve is used
                // unchanged.
                var splitCrv = crv.Split(splitPoints);
                if (splitCrv.Length == 0)
                {
                    splitCrvs.Add(crv);
                }
                else
                {
                    splitCrvs.AddRange(splitCrv);
                }

                var polylinesToJoin = new List<PolylineCurve>();
                foreach (var sp in splitCrvs)
                {
                    // Uses the model's absolute and angle tolerances, with segment lengths limited
                    // to between 0.1 and 1000.
                    var polyline = sp.ToPolyline(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0.1, 1000);
                    polylinesToJoin.Add(polyline);
                }

                var joinedPolylines = Curve.JoinCurves(polylinesToJoin);

                polylinesToJoin = new List<PolylineCurve>();
                foreach (var cr in joinedPolylines)
                {
                    polylinesToJoin.Add(cr as PolylineCurve);
                }

                // Only the first joined result is returned. Other pieces, if the join leaves more
                // than one, are dropped.
                return polylinesToJoin[0];
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("曲線をポリラインに変換できませんでした。" + "\n" + e.ToString(), "エラー");
                return new PolylineCurve();
            }
        }

        /// <summary>
        /// Returns the naked edges of brep as joined polylines. With both set, it returns outer and
        /// inner boundaries, and outside is ignored. Otherwise it returns outer edges when outside
        /// is true and inner edges when it is false. If an exception is caught, the list holds
        /// whatever was gathered before the failure.
        /// </summary>
        public static List<PolylineCurve> GetPolylineCurvesFromBrep(Brep brep, bool both, bool outside)
        {
            var boundary = new List<PolylineCurve>();
            try
            {
                Curve[] edgesC;
                if (both)
                {
                    edgesC = brep.DuplicateNakedEdgeCurves(true, true);
                }
                else if (outside)
                {
                    edgesC = brep.DuplicateNakedEdgeCurves(true, false);
                }
                else
                {
                    edgesC = brep.DuplicateNakedEdgeCurves(false, true);
                }

                var joinedEdgesC = Curve.JoinCurves(edgesC);

                foreach (var crv in joinedEdgesC)
                {
                    var closedCrv = ConvertToPolyline(crv);
                    boundary.Add(closedCrv);
                }

                // After each joined edge is converted separately, the polylines are joined once
                // more so touching pieces become single curves.
                var joinedEdges = Curve.JoinCurves(boundary);

                boundary = new List<PolylineCurve>();

                foreach (var crv in joinedEdges)
                {
                    boundary.Add(crv as PolylineCurve);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("サーフェスからポリラインを取得できませんでした。" + "\n" + e.ToString(), "エラー");
            }

            return boundary;
        }

        /// <summary>
        /// Parses a hex colour with an optional leading '#'. Six digits are read as RRGGBB with
        /// full alpha, and any other length as RRGGBBAA with alpha last. For example, "#1E90FF"
        /// gives 30, 144, 255, 255, and "FF800080" gives 255, 128, 0, 128. Strings too short to
        /// parse throw, and a default Color is returned after the dialog.
        /// </summary>
        public static Eto.Drawing.Color ColorFromHex(string hex)
        {
            try
            {
                var processedHex = hex;
                processedHex = processedHex.TrimStart('#');
                Eto.Drawing.Color color;
                if (processedHex.Length == 6)
                {
                    color = Eto.Drawing.Color.FromArgb(
                  int.Parse(processedHex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(processedHex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(processedHex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                  255
                );

                }
                else
                {
                    // Only the first eight digits are read, so longer strings are accepted and the
                    // rest is ignored.
                    color = Eto.Drawing.Color.FromArgb(
                  int.Parse(processedHex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(processedHex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(processedHex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                  int.Parse(processedHex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)
                );
                }
                return color;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("HEXから色を作れませんでした。" + "\n" + e.ToString(), "エラー");
                return new Eto.Drawing.Color();
            }
        }

        /// <summary>
        /// Loads a font embedded as a manifest resource in this assembly into a private font
        /// collection. If the resource is missing or unreadable, the dialog is shown and an empty
        /// collection is returned.
        /// </summary>
        public static PrivateFontCollection InitCustomLabelFont()
        {
            var pfc = new PrivateFontCollection();

            try
            {
                var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();

                // Takes the first resource whose name contains the given text. Resource names
                // include the namespace and folder path, so a substring match is used.
                var resourceName = currentAssembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.Contains("NotoSansJP-Black"));

                if (resourceName == null)
                    throw new Exception("埋め込みフォントリソースが見つかりませんでした。");

                using (var fontStream = currentAssembly.GetManifestResourceStream(resourceName))
                {
                    if (fontStream == null)
                        throw new Exception("フォントリソースストリームが取得できませんでした。");

                    var fontData = new byte[fontStream.Length];
                    fontStream.Read(fontData, 0, fontData.Length);

                    // AddMemoryFont takes a pointer to unmanaged memory, so the font bytes are
                    // copied into a CoTaskMem block first.
                    IntPtr unmanagedPointer = Marshal.AllocCoTaskMem(fontData.Length);
                    Marshal.Copy(fontData, 0, unmanagedPointer, fontData.Length);
                    pfc.AddMemoryFont(unmanagedPointer, fontData.Length);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("ラベル用フォントが作れませんでした。" + "\n" + e.ToString(), "エラー");
            }

            return pfc;
        }

        /// <summary>
        /// Serves json on a local port and opens the plug-in page in the default browser. If the
        /// listener cannot start on port, it retries on port + 1, and it gives up with a dialog
        /// showing the JSON once the port passes 8010. For example, starting at 8008 with 8008 and
        /// 8009 busy serves on 8010, and one more busy port ends the retries.
        /// </summary>
        public static void OpenTalvidor(string json, int port)
        {
            if (port > 8010)
            {
                Dialogs.ShowTextDialog("すべてのポートが使われていてEmarfにデータが送れませんでした。\n" + json, "エラー");
                return;
            }

            try
            {
                // The server must be listening before the browser opens, because the page can
                // request the JSON right away. The listener stays up for 30000 ms.
                RunServer(json, port, 30000);

                var assemblyTitleAttribute = (System.Reflection.AssemblyTitleAttribute)System.Reflection
                    .CustomAttributeExtensions
                    .GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(),
                        typeof(System.Reflection.AssemblyTitleAttribute));
                // A build whose assembly title is "TalvidorDesignToolsLab" always opens the LAB
                // site, regardless of currentDevType.
                if (assemblyTitleAttribute.Title == "TalvidorDesignToolsLab")
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(webUrls[DevType.LAB] + "/talvidor-plugin/") { UseShellExecute = true });
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(webUrls[currentDevType] + "/talvidor-plugin/") { UseShellExecute = true });
                }
            }
            catch (Exception e)
            {
                // Only an exception whose exact type is HttpListenerException, such as the port
                // being in use, triggers a retry. Any other failure shows the error with the JSON
                // instead.
                if (e.GetType() == typeof(System.Net.HttpListenerException))
                {
                    OpenTalvidor(json, port + 1);
                }
                else
                {
                    Dialogs.ShowTextDialog(e.Message + "\n" + e.ToString() + "\nEmarfにデータが送れませんでした。\n" + json, "エラー");
                }

            }
        }

        /// <summary>
        /// Starts an HttpListener on localhost:port and returns at once. One background task
        /// answers every request with status 200 and the same JSON body. A second task stops and
        /// closes the listener after timeout milliseconds. A start failure closes the listener and
        /// is re-thrown, which lets OpenTalvidor move to the next port.
        /// </summary>
        public static void RunServer(string json, int port, int timeout)
        {
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            try
            {
                listener.Start();
            }
            catch
            {
                // A port in use leaves the listener unstarted; it is closed before the caller
                // tries the next port.
                listener.Close();
                throw;
            }

            var stopped = false;

            Task.Run(async () =>
            {
                // stopped is checked only between requests; the timer task is what stops the
                // listener.
                while (!stopped)
                {
                    var context = await listener.GetContextAsync();
                    var req = context.Request;
                    var res = context.Response;

                    res.StatusCode = 200;
                    var origin = req.Headers["Origin"];
                    // The CORS header is added only when the request's Origin matches one of the
                    // webUrls values, ignoring case and trailing slashes. Other origins get the
                    // body without the header.
                    if (!string.IsNullOrEmpty(origin) &&
                        webUrls.Values.Any(u => string.Equals(u.TrimEnd('/'), origin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
                    {
                        res.AddHeader("Access-Control-Allow-Origin", origin);
                        res.AddHeader("Vary", "Origin");
                    }

                    // A CORS preflight (OPTIONS) gets an empty body. Every other method, on any
                    // path under the prefix, gets the full JSON.
                    var responseString = req.HttpMethod == "OPTIONS" ? "" : json;

                    var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                    await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                    res.OutputStream.Close();
                    res.Close();
                }
            });

            // The timeout task sets stopped and stops the listener, so the JSON is available only
            // during this window.
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                stopped = true;
                listener.Stop();
                listener.Close();
            });
        }

        /// <summary>
        /// Returns a point on the main face near the middle of the Brep: the midpoint of the
        /// longest line where the main face meets a plane through the oriented box centre. If there
        /// is no such line, the box centre is returned; on error, the origin is returned.
        /// </summary>
        public static Point3d GetFaceCenter(Brep brep)
        {
            try
            {
                var bbox = GetBoundingBox(brep, out Vector3d _, out Vector3d _);
                var optimalSrf = GetBiggestSurface(brep);

                // The frame at parameters (0.5, 0.5) gives the face's X axis and normal, which
                // orient the cutting plane.
                optimalSrf.Surfaces[0].FrameAt(0.5, 0.5, out var surfacePlane);

                // Rotating 90° about its X axis turns the plane upright against the face. It then
                // contains the X axis and the face normal, so it cuts the face along X.
                surfacePlane.Rotate(Math.PI / 2, surfacePlane.XAxis);
                surfacePlane.Origin = bbox.Center;

                _ = Intersection.BrepPlane(optimalSrf, surfacePlane, 0.01, out var crvOverlaps, out var crvPts);
                var sortedCrvs = crvOverlaps.OrderBy(crv => crv.GetLength()).Reverse();
                Point3d pt;
                if (sortedCrvs.Count() > 0)
                {
                    // Taking the midpoint of the longest cut keeps the point on the face even when
                    // a concave face is cut into several pieces.
                    pt = sortedCrvs.First().PointAtNormalizedLength(0.5);
                }
                else
                {
                    pt = bbox.Center;
                }

                return pt;

            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("面の中心点を取得できませんでした。" + "\n" + e.ToString(), "エラー");
                return new Point3d();
            }

        }


        /// <summary>
        /// For each selected Brep, collects the pocket curves whose midpoint lies within 0.1 of it
        /// and the text dot within 0.01 of it. It fills parallel output lists indexed like objrefs,
        /// with null where no dot matches. A curve near several Breps is attached to each of them.
        /// An exception leaves the lists only partly filled, possibly shorter than objrefs.
        /// </summary>
        public static void GetAttachedObjects(ObjRef[] objrefs, ObjRef[] pcrvObjrefs, ObjRef[] textObjrefs,
            out List<Brep> breps, out List<List<Curve>> pocketCrvsList, out List<TextDot> textDots,
            out List<List<ObjRef>> pcrvObjrefList, out List<ObjRef> textObjrefList, out Dictionary<Brep, ObjRef> brepAndObjDict)
        {
            breps = new List<Brep>();
            pocketCrvsList = new List<List<Curve>>();
            textDots = new List<TextDot>();

            pcrvObjrefList = new List<List<ObjRef>>();
            textObjrefList = new List<ObjRef>();

            brepAndObjDict = new Dictionary<Brep, ObjRef>();

            try
            {
                foreach (var objref in objrefs)
                {
                    var brep = objref.Geometry() as Brep;
                    breps.Add(brep);
                    // Keyed by Brep reference, so if the same Brep instance appears twice, only
                    // its first ObjRef is kept.
                    if (!brepAndObjDict.ContainsKey(brep))
                    {
                        brepAndObjDict.Add(brep, objref);
                    }
                    var pocketCrvs = new List<Curve>();
                    var pocketCrvObjrefs = new List<ObjRef>();

                    foreach (var pcrvObjref in pcrvObjrefs)
                    {
                        var pocketCrv = pcrvObjref.Geometry() as Curve;
                        // Uses the midpoint by length as the curve's test point, so only that
                        // point has to lie within 0.1 of the Brep.
                        var center = pocketCrv.PointAtNormalizedLength(0.5);
                        var closestCenter = brep.ClosestPoint(center);
                        var isPointInside = brep.IsPointInside(center, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, true);
                        if (center.DistanceTo(closestCenter) < 0.1)
                        {
                            pocketCrvs.Add(pocketCrv);
                            pocketCrvObjrefs.Add(pcrvObjref);
                        }
                    }
                    pocketCrvsList.Add(pocketCrvs);
                    pcrvObjrefList.Add(pocketCrvObjrefs);

                    TextDot textDot = null;
                    ObjRef textObjref = null;
                    foreach (var t in textObjrefs)
                    {
                        var candidateDot = t.TextDot();
                        // Every dot within 0.01 replaces the previous match, so when several
                        // match, the last one in textObjrefs is kept.
                        if (brep.ClosestPoint(candidateDot.Point).DistanceTo(candidateDot.Point) < 0.01)
                        {
                            textObjref = t;
                            textDot = candidateDot;
                        }
                    }
                    textObjrefList.Add(textObjref);
                    textDots.Add(textDot);
                }
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("オブジェクトの付加情報を取得できませんでした。" + "\n" + e.ToString(), "エラー");
            }
        }

        /// <summary>
        /// Treats the points as a closed polygon and removes vertices where consecutive edges are
        /// nearly collinear (dot &gt; 0.95, within about 18°). It returns true when the shortest
        /// remaining edge between consecutive vertices is below 6.37. For example, a 100 × 5
        /// rectangle with an extra midpoint on a long side loses that midpoint and has a shortest
        /// edge of 5, so it returns true.
        /// </summary>
        public static bool IsGrooving(List<Point3d> pointsList)
        {
            try
            {
                var polyline = new Polyline(pointsList);

                var minDis = Double.PositiveInfinity;
                var removalIndex = new List<int>();

                var trimmedPolyline = polyline.Duplicate();

                // trimmedPolyline is not modified until after this loop, so its count equals the
                // original count here, and indexes wrap around to close the polygon.
                for (var i = 0; i < trimmedPolyline.Count; i++)
                {
                    var p0 = polyline[i];
                    var p1 = polyline[(i + 1) % polyline.Count];
                    var p2 = polyline[(i + 2) % polyline.Count];

                    var segmentDir = new Vector3d(p1 - p0);
                    segmentDir.Unitize();

                    var nextSegmentDir = new Vector3d(p2 - p1);
                    nextSegmentDir.Unitize();

                    // Marks the middle vertex p1 for removal when the direction barely changes
                    // there. Directions come from the untrimmed polyline, so one removal does not
                    // affect the next test.
                    if (Vector3d.Multiply(segmentDir, nextSegmentDir) > 0.95f)
                        removalIndex.Add((i + 1) % polyline.Count);
                }

                // Indexes are sorted and removed from the end backwards so earlier indexes stay
                // valid; the wrapped index 0 is added last.
                removalIndex.Sort();
                for (int i = removalIndex.Count - 1; i >= 0; i--)
                {
                    var index = removalIndex[i];
                    trimmedPolyline.RemoveAt(index);
                }
                // Measures only edges between consecutive remaining vertices. The closing edge
                // from the last point back to the first is not measured, and fewer than two points
                // leave minDis infinite, so the result is false.
                for (var i = 0; i < trimmedPolyline.Count - 1; i++)
                {
                    var p0 = trimmedPolyline[i];
                    var p1 = trimmedPolyline[i + 1];
                    double dist = p0.DistanceTo(p1);
                    if (minDis > dist) minDis = dist;
                }

                if (minDis < 6.37)
                    return true;
                return false;
            }
            catch (Exception e)
            {
                Dialogs.ShowMessage("溝情報を取得できませんでした。" + "\n" + e.ToString(), "エラー");
                return false;
            }
        }

    }
}
