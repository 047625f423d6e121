// Stand-in for the host's API (RhinoCommon): plain polygon arithmetic shared by the geometry classes (internal only).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  internal static class Polygon
  {
    internal static double SegmentParam(Point3d a, Point3d b, Point3d p)
    {
      var d = b - a; double l2 = d * d;
      if (l2 <= 0) return 0;
      return Math.Max(0, Math.Min(1, ((p - a) * d) / l2));
    }
    internal static Point3d ClosestOnSegment(Point3d a, Point3d b, Point3d p) => a + (b - a) * SegmentParam(a, b, p);
    internal static double DistanceToSegment(Point3d a, Point3d b, Point3d p) => p.DistanceTo(ClosestOnSegment(a, b, p));

    // Points in the plane's local XY, their height dropped.
    internal static Point3d Flat(Plane plane, Point3d p) { var q = plane.ToLocal(p); q.Z = 0; return q; }
    internal static List<Point3d> Flat(Plane plane, IEnumerable<Point3d> pts) => pts.Select(p => Flat(plane, p)).ToList();

    // Newell normal (not unitized) of a loop; the loop may or may not repeat its first point.
    internal static Vector3d Newell(IList<Point3d> pts)
    {
      double x = 0, y = 0, z = 0; int n = pts.Count;
      for (int i = 0; i < n; i++)
      {
        var a = pts[i]; var b = pts[(i + 1) % n];
        x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
      }
      return new Vector3d(x, y, z);
    }
    internal static Point3d Average(IEnumerable<Point3d> pts)
    {
      double x = 0, y = 0, z = 0; int n = 0;
      foreach (var p in pts) { x += p.X; y += p.Y; z += p.Z; n++; }
      return n == 0 ? Point3d.Origin : new Point3d(x / n, y / n, z / n);
    }
    // Signed area in the XY of the given (local) points; positive when counter-clockwise.
    internal static double SignedArea2d(IList<Point3d> pts)
    {
      double a = 0; int n = pts.Count;
      for (int i = 0; i < n; i++) { var p = pts[i]; var q = pts[(i + 1) % n]; a += p.X * q.Y - q.X * p.Y; }
      return a / 2;
    }
    // Even-odd test in XY of local points.
    internal static bool Inside2d(IList<Point3d> poly, Point3d q)
    {
      bool c = false; int n = poly.Count;
      for (int i = 0, j = n - 1; i < n; j = i++)
      {
        var a = poly[i]; var b = poly[j];
        if ((a.Y > q.Y) != (b.Y > q.Y) && q.X < (b.X - a.X) * (q.Y - a.Y) / (b.Y - a.Y) + a.X) c = !c;
      }
      return c;
    }
    // Open loop (no repeated closing point) from a closed or open point list.
    internal static List<Point3d> OpenLoop(IEnumerable<Point3d> pts, double tol = 1e-9)
    {
      var l = new List<Point3d>();
      foreach (var p in pts) if (l.Count == 0 || l[l.Count - 1].DistanceTo(p) > tol) l.Add(p);
      while (l.Count > 1 && l[0].DistanceTo(l[l.Count - 1]) <= tol) l.RemoveAt(l.Count - 1);
      return l;
    }
    // Drops repeated and collinear points of an open loop.
    internal static List<Point3d> Clean(List<Point3d> loop, double tol = 1e-7)
    {
      var l = OpenLoop(loop, tol);
      bool changed = true;
      while (changed && l.Count > 2)
      {
        changed = false;
        for (int i = 0; i < l.Count && l.Count > 2; i++)
        {
          var a = l[(i + l.Count - 1) % l.Count]; var b = l[i]; var c = l[(i + 1) % l.Count];
          if (DistanceToSegment(a, c, b) <= tol)
          { l.RemoveAt(i); changed = true; i--; }
        }
      }
      return l;
    }
    // Area-weighted centroid and area of a planar region (outer loop and holes, open loops), computed in the loop's own plane.
    internal static double AreaCentroid(Plane plane, List<Point3d> outer, IEnumerable<List<Point3d>> inners, out Point3d centroid)
    {
      double A = 0, cx = 0, cy = 0;
      void Add(List<Point3d> loop, bool hole)
      {
        var l = loop.Select(plane.ToLocal).ToList();
        double a = 0, x = 0, y = 0;
        for (int i = 0; i < l.Count; i++)
        {
          var p = l[i]; var q = l[(i + 1) % l.Count];
          double cr = p.X * q.Y - q.X * p.Y;
          a += cr; x += (p.X + q.X) * cr; y += (p.Y + q.Y) * cr;
        }
        a /= 2;
        double s = Math.Abs(a);
        if (s <= 0) return;
        double gx = x / (6 * a), gy = y / (6 * a);
        if (hole) s = -s;
        A += s; cx += s * gx; cy += s * gy;
      }
      Add(outer, false);
      if (inners != null) foreach (var h in inners) Add(h, true);
      centroid = A != 0 ? plane.PointAt(cx / A, cy / A) : Average(outer);
      return A;
    }
  }
}
