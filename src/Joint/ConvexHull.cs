using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace AlvoZo.Joint
{
    public static class ConvexHull
    {
        /// <summary>
        /// Andrew's monotone chain. Returns the hull corners counter-clockwise, starting at the
        /// point with the lowest X (then lowest Y), without repeating the first point and without
        /// collinear points. Fewer than three distinct points are returned as they are, sorted.
        /// </summary>
        public static List<Point2d> ComputeConvexHull(List<Point2d> points)
        {
            var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (sorted.Count < 3)
                return sorted;

            var hull = new List<Point2d>();
            // Lower hull left to right, then upper hull right to left; each pass drops points
            // that do not make a left turn.
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var p in sorted)
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                // The last point of each chain is the first point of the other one.
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            return hull;
        }

        static double Cross(Point2d o, Point2d a, Point2d b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
