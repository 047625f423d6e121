/*
 * Static geometry helpers for Rhino: they pick faces out of a brep by area, planarity and normal,
 * test points against curves and segments, search point pairs, measure boxes and turn brep edges
 * or curves into polylines. The face pickers split the brep with GetBrepFaces and sort the result
 * by area; GetPolylineCurvesFromBrep sends each joined edge through ConvertToPolyline.
 * GetBiggestPlanarSurface and GetBiggestFaceWithNormal merge coplanar faces on the caller's brep
 * in place, and several helpers read tolerances from RhinoDoc.ActiveDoc. Many methods catch every
 * exception and return null, false, Point3d.Unset or a partial or empty result instead.
 */
using Rhino.Geometry.Intersect;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using Rhino;
using Line = Rhino.Geometry.Line;
using Point = Rhino.Geometry.Point;
using Curve = Rhino.Geometry.Curve;

namespace AlvoZo
{
    public static class AigakiUtility
    {
        /// <summary>
        /// Merges coplanar faces of the input brep in place, so the caller's brep changes, then
        /// returns the largest face whose surface is planar as a single-face brep. Returns null
        /// when no face is planar or when any step throws.
        /// </summary>
        public static Brep GetBiggestPlanarSurface(Brep inputBrep)
        {
            try
            {
                inputBrep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                // Sorting by area and then reversing gives largest first, so the first planar face
                // the loop meets is the biggest one.
                List<Brep> caseFaces = GetBrepFaces(inputBrep)
                    .OrderBy(brep => brep.GetArea())
                    .Reverse().ToList();

                for (int i = 0; i < caseFaces.Count; i++)
                {
                    Brep face = caseFaces[i];
                    // Each extracted face is its own brep, so Surfaces[0] is that face's
                    // underlying surface; planarity uses the default tolerance here.
                    if (face.Surfaces[0].IsPlanar())
                    {
                        return face;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the largest planar face whose normal at the middle of its domain matches the
        /// given vector within 0.0001; the vector must be unit length to match.
        /// </summary>
        public static Brep GetBiggestFaceWithNormal(Brep inputBrep, Vector3d normal)
        {
            try
            {
                // Like GetBiggestPlanarSurface, this changes the caller's brep by merging coplanar
                // faces before the faces are extracted.
                inputBrep.MergeCoplanarFaces(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                List<Brep> caseFaces = GetBrepFaces(inputBrep)
                    .OrderBy(brep => brep.GetArea())
                    .Reverse().ToList();

                for (int i = 0; i < caseFaces.Count; i++)
                {
                    Brep face = caseFaces[i];
                    if (face.Surfaces[0].IsPlanar())
                    {
                        // EpsilonEquals compares each component within 0.0001, so a face whose
                        // normal points the opposite way (-normal) does not match.
                        if (face.Surfaces[0].NormalAt(0.5, 0.5).EpsilonEquals(normal, 0.0001))
                        {
                            return face;
                        }
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Builds a plane that stands across the biggest surface, slices that surface with it and
        /// returns the midpoint of the longest slice curve; falls back to the bounding box center
        /// when the slice yields no curve.
        /// </summary>
        public static Point3d GetFaceCenter(Brep brep)
        {
            try
            {
                Box bbox = TalvidorDesignToolsUtility.GetBoundingBox(brep, out _, out _, null);
                // Get largest plane
                Brep surf = TalvidorDesignToolsUtility.GetBiggestSurface(brep);
                Plane boundingBoxXZPlane;
                surf.Surfaces[0].FrameAt(0.5, 0.5, out boundingBoxXZPlane);
                // A quarter turn about the frame's own X axis tips the surface plane up, so the
                // cutting plane contains that X axis and the surface normal and crosses the
                // surface.
                boundingBoxXZPlane.Rotate((Math.PI / 2), boundingBoxXZPlane.XAxis);
                boundingBoxXZPlane.Origin = bbox.Center;

                // The 0.01 intersection tolerance is fixed and does not follow the document
                // tolerance.
                Rhino.Geometry.Intersect.Intersection.BrepPlane(surf, boundingBoxXZPlane, 0.01, out Curve[] crvs, out _);
                var longestCurve = crvs.OrderBy(crv => crv.GetLength()).Reverse().FirstOrDefault();
                Point3d faceCenter = new Point3d();
                if (longestCurve != null)
                {
                    // Normalized length 0.5 is the point halfway along the arc length, not the
                    // middle of the parameter domain.
                    faceCenter = longestCurve.PointAtNormalizedLength(0.5);
                }
                else
                {
                    faceCenter = bbox.Center;
                }
                return faceCenter;
            } catch (Exception)
            {

            }
            // Any failure yields Unset, so callers can tell it from a real result at the origin.
            return Point3d.Unset;
        }
        /// <summary>
        /// Works on a duplicate so the caller's brep is untouched; unlike GetBiggestFaceWithNormal it
        /// does not merge coplanar faces and returns the first match, not the largest.
        /// </summary>
        public static Brep GetFaceUsingNormalVector(Brep inputBrep, Vector3d normal)
        {
            BrepFaceList caseFaces = (inputBrep.Duplicate() as Brep).Faces;
            try
            {
                foreach (BrepFace b in caseFaces)
                {
                    // The face is extracted from the duplicate made above, so the caller's brep
                    // keeps all its faces.
                    Brep face = caseFaces.ExtractFace(b.FaceIndex);
                    // When extraction gives nothing, the duplicated brep that owns the face is
                    // used and its first face is the one tested.
                    if (face == null) face = b.Brep;
                    if (face.Faces[0].IsPlanar())
                    {
                        if (face.Faces[0].NormalAt(0.5, 0.5).EpsilonEquals(normal, 0.0001))
                        {
                            return face;
                        }
                    }
                }
            } catch (Exception)
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// Joins the input curves and tests only the first joined result; true when the point lies
        /// on it within the tolerance.
        /// </summary>
        public static bool IsPointOnCurve(Point3d point, Curve[] curves, Plane plane, double tolerance)
        {
            if (curves == null || curves.Length == 0) return false;

            // Curve.Contains only classifies closed planar curves, so an open joined result never
            // gives Coincident and the method returns false.
            Curve curve = Curve.JoinCurves(curves)[0];
            if (curve.Contains(point, plane, tolerance) == PointContainment.Coincident)
            {
                return true;
            }
            return false;
        }
        public static bool IsPointOnCurve(Point3d point, Curve curve, double tolerance)
        {
            if (curve == null) return false;

            // The point is tested in the curve's own plane, within the tolerance.
            Plane plane;
            // If the curve has no plane, the && stops before Contains is called and the result is
            // false.
            if (curve.TryGetPlane(out plane) && curve.Contains(point, plane, tolerance) == PointContainment.Coincident)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only a strictly inside point counts; a point on the boundary gives false here, while
        /// IsPointInOrOnCurve accepts it.
        /// </summary>
        public static bool IsPointInCurve(Point3d point, Curve[] curves, Plane plane, double tolerance)
        {
            if (curves == null || curves.Length == 0) return false;

            Curve curve = Curve.JoinCurves(curves)[0];
            if (curve.Contains(point, plane, tolerance) == PointContainment.Inside)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only the end points are read, so each curve is treated as the straight segment from its
        /// start to its end.
        /// </summary>
        public static bool AreLinesOverlapping(Curve line1, Curve line2, double tolerance)
        {
            if(line1 == null || line2 == null) return false;   

            Point3d a = line1.PointAtStart;
            Point3d b = line1.PointAtEnd;
            Point3d c = line2.PointAtStart;
            Point3d d = line2.PointAtEnd;

            Vector3d u = b - a;
            Vector3d v = d - c;

            // IsParallelTo reads this same tolerance as an angle in radians; it returns 1 or -1
            // for same or opposite direction, so only 0 rejects.
            if ((u.IsParallelTo(v, tolerance) == 0))
                return false;

            bool isCPointOnSegment = IsPointOnLine(c, a, b, tolerance);
            bool isDPointOnSegment = IsPointOnLine(d, a, b, tolerance);

            bool isAPointOnSegment = IsPointOnLine(a, c, d, tolerance);
            bool isBPointOnSegment = IsPointOnLine(b, c, d, tolerance);

            // Touching at one shared end counts: (0,0,0)-(2,0,0) and (2,0,0)-(5,0,0) give true,
            // because c = (2,0,0) lies on AB.
            return isCPointOnSegment || isDPointOnSegment || isAPointOnSegment || isBPointOnSegment;
        }

        /// <summary>
        /// Tests whether P lies on the closed segment AB: near the infinite line first, then
        /// between the two ends.
        /// </summary>
        public static bool IsPointOnLine(Point3d P, Point3d A, Point3d B, double tolerance)
        {
            Vector3d v = B - A;
            Vector3d w = P - A;
            Vector3d z = P - B;

            // |w x v| is distance times |AB|, so the tolerance is scaled by |AB| to stay a distance.
            if ((Vector3d.CrossProduct(w, v).Length > tolerance * v.Length))
                return false;

            // w·v below zero puts P before A, and z·v above zero puts P beyond B; the tolerance
            // here is compared to dot products, which grow with |AB|.
            double vw = w * v;
            double vz = z * v;

            // Example with A = (0,0,0), B = (10,0,0): P = (5,0,0) gives w·v = 50 and z·v = -50, so
            // true; P = (11,0,0) gives z·v = 10, so false.
            if ((vw >= -tolerance) && (vz <= +tolerance))
                return true;
            
            return false;
        }
        /// <summary>
        /// Linear scan; EpsilonEquals checks each coordinate on its own, so the tolerance region is
        /// a box around p, not a sphere.
        /// </summary>
        public static bool IsPointInsidePointList(Point3d p, List<Point3d> pointList, double tolerance)
        {
            foreach (var item in pointList)
            {
                if (item.EpsilonEquals(p, tolerance))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when the lengths differ by at most the tolerance and the start, middle and end of
        /// curve1 by length all lie within tolerance of curve2.
        /// </summary>
        public static bool AreCurvesCoincidentAndSame(Curve curve1, Curve curve2, double tolerance)
        {
            if (curve1 == null || curve2 == null) return false;

            double length1 = curve1.GetLength();
            double length2 = curve2.GetLength();

            // The loop below samples t = 0, 0.5 and 1.0; the direction is not compared, so a
            // reversed copy of the same curve passes.
            if (Math.Abs(length1 - length2) > tolerance) return false;

            // Sample points along curve1 and check if they lie on curve2
            for (double t = 0; t <= 1; t += 0.5)
            {
                Point3d point = curve1.PointAtNormalizedLength(t);
                // With a maximum distance, ClosestPoint returns false when no point of curve2 lies
                // that close, which rejects the pair.
                if (!curve2.ClosestPoint(point, out double param, tolerance))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the index of the pair whose ends are closest; ties keep the earlier index, and
        /// an empty list also gives 0.
        /// </summary>
        public static int GetShortestPairIndex(List<(Point3d start, Point3d end)> pairPoints)
        {
            int shortestPairIndex = 0;
            double shortestDistance = double.MaxValue;
            for (int i = 0; i < pairPoints.Count; i++)
            {
                var pair = pairPoints[i];
                double distance = pair.start.DistanceTo(pairPoints[i].end);

                if (distance < shortestDistance)
                {
                    shortestDistance = distance;
                    shortestPairIndex = i;
                }
            }
            return shortestPairIndex;
        }
        public static (Point3d point1, Point3d point2) GetLongestPointPair(List<Point3d> points)
        {
            // Ensure the list contains at least two points
            if (points == null || points.Count < 2)
            {
                return (Point3d.Unset, Point3d.Unset);
            }

            // Initialize variables to store the longest distance and the corresponding point pair
            double maxDistance = 0.0;
            (Point3d point1, Point3d point2) longestPair = (points[0], points[1]);

            // Iterate over all pairs of points in the list
            for (int i = 0; i < points.Count; i++)
            {
                // Starting j at i + 1 visits each unordered pair once, n(n-1)/2 distance checks in
                // all.
                for (int j = i + 1; j < points.Count; j++)
                {
                    // Calculate the distance between the current pair of points
                    double distance = points[i].DistanceTo(points[j]);

                    // Check if the current distance is greater than the maximum distance found so far
                    if (distance > maxDistance)
                    {
                        // The strict comparison keeps the earliest pair on ties; if all points
                        // coincide, the first two points are returned.
                        maxDistance = distance;
                        longestPair = (points[i], points[j]);
                    }
                }
            }
            return longestPair;
        }
        /// <summary>
        /// t is not clamped: t = 0 gives a, t = 1 gives b, and t = 2 with a = (0,0,0), b = (1,0,0)
        /// gives (2,0,0).
        /// </summary>
        public static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return new Point3d(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
        }
        public static bool IsPointInOrOnCurve(Point3d point, Curve[] curves, Plane plane, double tolerance)
        {
            if (curves == null || curves.Length == 0) return false;

            Curve curve = Curve.JoinCurves(curves)[0];
            PointContainment containment = curve.Contains(point, plane, tolerance);
            if (containment == PointContainment.Inside || containment == PointContainment.Coincident)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Box corners 0 to 3 form the bottom and 4 to 7 the top, so the edges 0-1, 1-2 and 1-5 run
        /// along the box plane's X, Y and Z axes.
        /// </summary>
        public static void GetParallelSideDimension(Box box, out double lengthX ,out double lengthY, out double lengthZ)
        {
            lengthX = box.GetCorners()[0].DistanceTo(box.GetCorners()[1]);
            lengthY = box.GetCorners()[1].DistanceTo(box.GetCorners()[2]);
            lengthZ = box.GetCorners()[1].DistanceTo(box.GetCorners()[5]);
        }

        /// <summary>
        /// True only means no exception was thrown; the box from GetBoundingBox is not checked.
        /// </summary>
        public static bool GetBoundingBox(Brep brep, Plane plane, out Box bbox)
        {
            Box box = new Box();
            try
            {
                brep.GetBoundingBox(plane, out box);
            } catch (Exception) { 
                bbox = box;
                return false;
            }
            bbox = box;
            return true;
        }
        
        /// <summary>
        /// Extracts every face of a duplicate as its own brep, so the caller's brep keeps its
        /// faces; on an exception, the faces collected so far are returned.
        /// </summary>
        public static List<Brep> GetBrepFaces(Brep inputBrep)
        {
            BrepFaceList caseFaces = (inputBrep.Duplicate() as Brep).Faces;
            List<Brep> returnList = new List<Brep>();
            try
            {
                foreach (BrepFace b in caseFaces)
                {
                    Brep face = caseFaces.ExtractFace(b.FaceIndex);
                    if (face == null) face = b.Brep;
                    returnList.Add(face);
                }
            } catch (Exception)
            {

            }
            return returnList;
        }
        /// <summary>
        /// Faces whose unit normal has an absolute dot product above 0.1 with the biggest planar
        /// face's normal (closer than about 84 degrees) must be planar within 0.1; faces nearly
        /// perpendicular to it, such as side walls, are ignored.
        /// </summary>
        public static bool IsBrepPlanar(Brep brep)
        {
            try
            {
                List<Brep> caseFaces = GetBrepFaces(brep);
                // The faces were listed before this call, which merges coplanar faces on the brep;
                // if no face is planar the result is null, the loop throws and false is returned.
                Brep biggestSurface = GetBiggestPlanarSurface(brep);
                foreach (Brep b in caseFaces)
                {
                    if (Math.Abs(Vector3d.Multiply(b.Surfaces[0].NormalAt(0.5, 0.5), biggestSurface.Surfaces[0].NormalAt(0.5, 0.5))) > 0.1)
                    {
                        if (!b.Surfaces[0].IsPlanar(0.1))
                        {
                            return false;
                        }
                    }
                }
                return true;
            } catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// both selects outer and inner naked edges, otherwise outside picks only the outer and
        /// false picks only the inner ones; edges are joined, converted to polylines and joined
        /// again.
        /// </summary>
        public static List<PolylineCurve> GetPolylineCurvesFromBrep(Brep brep, bool both, bool outside)
        {
            List<PolylineCurve> curvesList = new List<PolylineCurve>();
            try
            {
                Curve[] nakedCurves;
                if (both)
                {
                    nakedCurves = brep.DuplicateNakedEdgeCurves(true, true);
                }
                else if (outside)
                {
                    nakedCurves = brep.DuplicateNakedEdgeCurves(true, false);
                }
                else
                {
                    nakedCurves = brep.DuplicateNakedEdgeCurves(false, true);
                }

                nakedCurves = Curve.JoinCurves(nakedCurves);

                foreach (Curve c in nakedCurves)
                {
                    curvesList.Add(ConvertToPolyline(c));
                }

                Curve[] joined = Curve.JoinCurves(curvesList);
                curvesList = new List<PolylineCurve>();
                foreach (Curve c in joined)
                {
                    curvesList.Add(c as PolylineCurve);
                }
            } catch (Exception)
            {

            }
            return curvesList;
        }
        /// <summary>
        /// Returns the bounding box center projected onto biggestPlane.
        /// </summary>
        public static Point3d GetFaceCenter(Brep brep, Surface biggestSrf, Plane biggestPlane)
        {
            try
            {
                Box bbox = TalvidorDesignToolsUtility.GetBoundingBox(brep, out _, out _, null);
                return biggestPlane.ClosestPoint(bbox.Center);
            } catch (Exception)
            {

            }
            return Point3d.Unset;
        }
        /// <summary>
        /// The frame is taken at surface parameters (0.5, 0.5); on false the returned plane should
        /// not be used.
        /// </summary>
        public static bool GetSurfacePlane(Surface srf, out Plane resultPlane)
        {
            Plane opPlane = Plane.WorldXY;
            try
            {
                if (!srf.FrameAt(0.5, 0.5, out opPlane))
                {
                    resultPlane = opPlane;
                    return false;
                }
            } catch (Exception)
            {
                resultPlane = opPlane;
                return false;
            }
            resultPlane = opPlane;
            return true;
        }
        /// <summary>
        /// Splits the curve at its kinks, turns each smooth piece into a polyline with the document
        /// tolerances and edge lengths between 0.1 and 1000, joins them and returns the first
        /// joined result, or an empty PolylineCurve on any exception.
        /// </summary>
        public static PolylineCurve ConvertToPolyline(Curve crv)
        {
            try
            {
                List<Curve> curveList = new List<Curve>();
                List<double> polyCurveParameter = new List<double>();
                double t0 = crv.Domain.Min;
                double t1 = crv.Domain.Max;
                bool hasNext = true;

                while (hasNext)
                {
                    double pCurve = 0;

                    // GetNextDiscontinuity searches between t0 and t1 for the next point where the
                    // curve is not G-smooth.
                    hasNext = crv.GetNextDiscontinuity(Continuity.Gsmooth_continuous, t0, t1, out pCurve);

                    if (!RhinoMath.IsValidDouble(pCurve)) pCurve = 0;
                    if (hasNext)
                    {
                        // Moving t0 to the found break starts the next search after it, so the
                        // loop ends once no further break is found.
                        t0 = pCurve;
                        polyCurveParameter.Add(pCurve);
                    }
                }

                Curve[] segments = crv.Split(polyCurveParameter);
                // When there are no breaks, or splitting gives nothing, the whole curve is
                // converted as one piece.
                if (segments.Length == 0)
                {
                    curveList.Add(crv);
                }
                else
                {
                    curveList.AddRange(segments);
                }

                List<PolylineCurve> polylines = new List<PolylineCurve>();
                foreach (Curve continuousCurve in curveList)
                {
                    polylines.Add(continuousCurve.ToPolyline(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0.1, 1000));
                }
                var joined = Curve.JoinCurves(polylines);
                polylines = new List<PolylineCurve>();
                foreach (Curve c in joined)
                {
                    polylines.Add(c as PolylineCurve);
                }
                // Only the first joined polyline is returned, so pieces that do not join to it are
                // dropped.
                return polylines[0];
            } catch(Exception)
            {
                return new PolylineCurve();
            }
        }

        /// <summary>
        /// Drops Z; going through ConvertFromPoint2d and back flattens a point onto the world XY
        /// plane.
        /// </summary>
        public static Point2d ConvertFromPoint3d(Point3d point)
        {
            return new Point2d(point.X, point.Y);
        }
        public static Point3d ConvertFromPoint2d(Point2d point)
        {
            return new Point3d(point.X, point.Y, 0);
        }
    }
}
