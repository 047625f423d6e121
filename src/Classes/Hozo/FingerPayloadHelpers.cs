/*
 * Static geometry helpers called from FingerPayloadBase. They find the osu faces that touch the
 * mesu, pick the matching mesu face, compare their areas, turn normals to point outward and build
 * the transforms that flatten a planar outline onto world XY and back. Touching is tested by
 * thickening a face by the tolerance and running a Boolean intersection with the other part.
 */
using Rhino.Geometry;
using System.Linq;
using AlvoZo.Helpers.Panel;
using System;
using System.Collections.Generic;

namespace AlvoZo.Classes.Hozo
{
    /// <summary>
    /// Holds no state; every method works only on its arguments and copies of them.
    /// </summary>
    public static class FingerPayloadHelpers
    {
        /// <summary>
        /// 穂方接触面を取得
        /// </summary>
        public static List<Brep> GetOsuContactSurfaces(
            Rhino.Geometry.Brep osu, Rhino.Geometry.Brep mesu, double tolerance)
        {

            // 穂と目が重なるかを判定する
            Rhino.Geometry.Brep[] intersection
                = Brep.CreateBooleanIntersection(osu, mesu, tolerance);

            // Any non-empty result of the Boolean intersection is treated as a volume overlap.
            // Panels that only touch give null or an empty array here.
            if (intersection != null && intersection.Length != 0) return null;

            // 穂と目がそれぞれのサーフェスを見て接触しているかを判定する
            var osuContactSurfaces = new List<Rhino.Geometry.Brep>();
            // Faces are taken from a duplicate, so extracting them leaves the caller's osu
            // untouched.
            Brep copiedOsu = osu.Duplicate() as Rhino.Geometry.Brep;
            var osuFaces = copiedOsu.Faces;

            if (osuFaces != null)
            {
                foreach (var osuFace in osuFaces)
                {
                    // If ExtractFace returns null, the face is converted with ToBrep instead.
                    var currentSurface = osuFaces.ExtractFace(osuFace.FaceIndex);
                    currentSurface = currentSurface ?? osuFace.ToBrep();

                    // mesuとosuFaceが接触しているかを判定
                    var checkCont = Brep.CreateBooleanIntersection(
                        Rhino.Geometry.Brep.CreateFromOffsetFace(
                            currentSurface.Faces[0], tolerance, 0.0, false, true), mesu, tolerance);
                    // The face is thickened by the tolerance to one side into a thin solid. If
                    // that solid shares volume with the mesu, the face counts as touching.
                    if (checkCont != null)
                    {
                        if (checkCont.Length != 0)
                        {
                            osuContactSurfaces.Add(currentSurface);
                        }
                    }
                }
            }

            // Null, not an empty list, is the signal the caller checks.
            if (osuContactSurfaces.Count == 0) return null;

            return osuContactSurfaces;
        }

        /// <summary>
        /// 目方接触面の取得
        /// </summary>
        public static Brep GetMesuContactSurfaces(
            Brep mesu, List<Brep> osuContactSurfaces, double tolerance, double tolerance_angle)
        {
            // osuContactSurfaces.Count分繰り返す
            List<Brep> mesuContactSurfaces = new List<Brep>();

            // Each osu contact face is thickened in the same way, and every face of a mesu copy
            // that intersects it becomes a candidate.
            for (int i = 0; i < osuContactSurfaces.Count; i++)
            {
                var touchingMesuFaces = new List<Brep>();
                var osuCurrentInputSurface
                    = Brep.CreateFromOffsetFace(
                        osuContactSurfaces[i].Faces[0], tolerance, 0.0, false, true);

                // 目部材が上記のサーフェスと交差しているかを調査する
                Brep copied_mesuBrep = mesu.Duplicate() as Brep;
                var mesuFaces = copied_mesuBrep.Faces;

                if (mesuFaces != null)
                {
                    foreach (var mesuFace in mesuFaces)
                    {
                        var currentSurface = mesuFaces.ExtractFace(mesuFace.FaceIndex);
                        currentSurface = currentSurface ?? mesuFace.ToBrep();
                        var checkCont
                            = Brep.CreateBooleanIntersection(
                                osuCurrentInputSurface, currentSurface, tolerance);
                        if (checkCont != null)
                        {
                            if (checkCont.Length != 0)
                            {
                                touchingMesuFaces.Add(currentSurface);
                            }
                        }
                    }
                }

                foreach (var checkedMesuFace in touchingMesuFaces)
                {
                    //  選択された面の法線ベクトルを計算する
                    Vector3d mesuFaceNormal
                        = checkedMesuFace.Surfaces[0].NormalAt(0.5, 0.5);

                    // 求めた法線ベクトルとの内積の絶対値が、許容角度の余弦以上か
                    double normalsDotProduct
                        = System.Math.Abs(Vector3d.Multiply(
                            osuContactSurfaces[i].Surfaces[0].NormalAt(0.5, 0.5),
                            mesuFaceNormal));
                    // A candidate is kept if its normal is parallel or antiparallel to the osu
                    // face normal within tolerance_angle degrees, with both normals taken at the
                    // mid-parameter (0.5, 0.5).
                    if (normalsDotProduct
                        >= System.Math.Cos(System.Math.PI * tolerance_angle / 180))
                    {
                        mesuContactSurfaces.Add(checkedMesuFace);
                    }
                }
            }

            // If several faces qualify, the one with the largest area is returned. If none do, it
            // throws.
            var sortResult = mesuContactSurfaces.OrderBy(
                brep => brep.GetArea()).ToList().Reverse<Brep>().ToList();
            Brep mesuContactSurface = sortResult.FirstOrDefault();

            if (mesuContactSurface == null) throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerOrthogonalError"));

            return mesuContactSurface;
        }

        /// <summary>
        /// 穂方接触面と目方接触面の大小比較
        /// </summary>
        public static bool IsMesuAreaLagerThanOsu(
            List<Brep> osuContactSurfaces, Brep mesuContactSurface)
        {
            double mesuContactSurface_area = AreaMassProperties.Compute(mesuContactSurface).Area;
            foreach (Brep item in osuContactSurfaces)
            {
                // Returns false as soon as any osu contact face is strictly larger. Equal areas
                // pass.
                if (AreaMassProperties.Compute(item).Area > mesuContactSurface_area)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 法線ベクトルの修正
        /// </summary>
        public static Vector3d ModifyVectorDirection(
            Vector3d normalVector, Brep contactSurface, Brep sheet, double tolerance)
        {
            Point3d testPoint = AreaMassProperties.Compute(contactSurface).Centroid + normalVector;
            // A point one unit from the centroid along the normal is tested. If it lies inside the
            // solid, the normal is reversed so that it points outward.
            if (sheet.IsPointInside(testPoint, tolerance, true))
            {
                normalVector *= -1;
            }
            return normalVector;
        }

        /// <summary>
        /// 輪郭面の方向を定める transform を返す。
        /// </summary>
        public static List<Transform> OrientSurface(Rhino.Geometry.Brep input_brep)
        {
            List<Transform> result = new List<Transform>();
            Rhino.Geometry.Brep copyBrep = input_brep.Duplicate() as Brep;
            Rhino.Geometry.Curve[] nakedEdges
                = copyBrep.DuplicateNakedEdgeCurves(true, false);
            Rhino.Geometry.Vector3d maxLocalXVector = Rhino.Geometry.Vector3d.Zero;
            double maxSize = -1;


            foreach (var edge in nakedEdges)
            {
                var polyline = edge.ToPolyline(0.01, 0.01, 0.1, 1e+08);
                for (int i = 0; i < polyline.PointCount - 1; i++)
                {
                    var start = polyline.Point(i);
                    var end = polyline.Point(i + 1);
                    var curSize = start.DistanceTo(end);
                    if (maxSize < curSize)
                    {
                        maxSize = curSize;
                        maxLocalXVector = new Vector3d(end - start);
                        maxLocalXVector.Unitize();
                    }
                }
            }

            var normalVector = copyBrep.Surfaces[0].NormalAt(0.5, 0.5);
            normalVector.Unitize();
            var surfaceCenter = Rhino.Geometry.AreaMassProperties.Compute(copyBrep).Centroid;
            Plane sourcePlane = new Plane(surfaceCenter, normalVector);
            Point3d originPoint = new Point3d(surfaceCenter.X, surfaceCenter.Y, 0);

            // Moves the face's own plane, centred on its centroid, onto a world-XY-parallel plane
            // through the centroid's X and Y at Z = 0.
            Rhino.Geometry.Transform move
                = Rhino.Geometry.Transform.PlaneToPlane(sourcePlane, new Plane(originPoint, Rhino.Geometry.Vector3d.XAxis, Rhino.Geometry.Vector3d.YAxis));
            copyBrep.Transform(move);

            var boundingBox = TalvidorDesignToolsUtility.WrapBoundingBox(copyBrep);
            Vector3d differToOriginVector = -new Vector3d(boundingBox.GetCorners()[0]);

            // boxMatrix is the flattening followed by a shift of bounding-box corner 0 to the
            // origin.
            Transform boxMatrix = Transform.Translation(differToOriginVector) * move;

            // returnMatrix shifts back by that corner and maps the XY plane back onto the source
            // plane, which undoes boxMatrix.
            Transform returnMatrix
                = Transform.PlaneToPlane(new Plane(originPoint, Vector3d.XAxis, Vector3d.YAxis), sourcePlane)
                    * Transform.Translation(new Vector3d(boundingBox.GetCorners()[0]));

            // Index 0 is the forward transform and index 1 is its reverse, the order
            // GetOsuHozoSurfaces relies on.
            result.Add(boxMatrix);
            result.Add(returnMatrix);

            return result;
        }
    }
}
