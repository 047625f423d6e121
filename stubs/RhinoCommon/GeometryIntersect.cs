// Stand-in for the host's API (RhinoCommon): intersections of curves, planes and planar-faced Breps.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry.Intersect
{
  public partial class CurveIntersections
  {
    internal CurveIntersections(int count) { Count = count; }
    public int Count { get; }
  }

  public static partial class Intersection
  {
    public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
    {
      overlapCurves = new Curve[0]; intersectionPoints = new Point3d[0];
      if (curve == null || brep == null) return false;
      var pts = new List<Point3d>();
      var overlaps = new List<Curve>();
      tolerance = Math.Max(tolerance, 1e-9);
      for (int i = 0; i + 1 < curve.P.Count; i++)
      {
        Point3d a = curve.P[i], b = curve.P[i + 1];
        var d = b - a;
        foreach (var f in brep.F)
        {
          var n = f.Normal;
          double da = (a - f.Outer[0]) * n, db = (b - f.Outer[0]) * n;
          if (Math.Abs(da) <= tolerance && Math.Abs(db) <= tolerance)
          {
            // In the face plane: the pieces of the segment inside the face are overlaps.
            foreach (var (s0, s1) in SegmentInFace(f, a, b, tolerance)) overlaps.Add(new LineCurve(a + d * s0, a + d * s1));
            continue;
          }
          if (da * db > 0 && Math.Abs(da) > tolerance && Math.Abs(db) > tolerance) continue;
          double s = Math.Abs(da - db) < 1e-15 ? 0 : da / (da - db);
          if (s < 0 || s > 1) continue;
          var p = a + d * s;
          if (f.Contains(p, tolerance) >= 0) pts.Add(p);
        }
      }
      // Hits on shared edges or repeated at segment joints count once.
      var uniq = new List<Point3d>();
      foreach (var p in pts) if (!uniq.Any(q => q.DistanceTo(p) <= tolerance)) uniq.Add(p);
      uniq.RemoveAll(p => overlaps.Any(o => { o.ClosestPoint(p, out var t); return o.PointAt(t).DistanceTo(p) <= tolerance; }));
      overlapCurves = overlaps.Count > 0 ? Curve.JoinCurves(overlaps, tolerance) : new Curve[0];
      intersectionPoints = uniq.ToArray();
      return true;
    }

    // Parameter ranges of segment a-b (lying in the face plane) that fall inside the face: those of its line, cut to the segment.
    static IEnumerable<(double, double)> SegmentInFace(BrepFace f, Point3d a, Point3d b, double tol) =>
      LineInFace(f, a, b - a, tol).Select(r => (Math.Max(r.Item1, 0), Math.Min(r.Item2, 1))).Where(r => r.Item2 - r.Item1 >= 1e-12);

    // The pieces of the line (point o, direction d, both in the face plane) inside face f, as parameter ranges on the line.
    internal static List<(double, double)> LineInFace(BrepFace f, Point3d o, Vector3d d, double tol)
    {
      var pl = f.FacePlane;
      var lo = pl.ToLocal(o); var ld = pl.ToLocal(o + d) - lo;
      var cuts = new List<double>();
      foreach (var l in f.Loops)
        for (int i = 0; i < l.Count; i++)
        {
          var p = pl.ToLocal(l[i]); var q = pl.ToLocal(l[(i + 1) % l.Count]);
          double ex = q.X - p.X, ey = q.Y - p.Y;
          double den = ld.X * ey - ld.Y * ex;
          double qx = p.X - lo.X, qy = p.Y - lo.Y;
          if (Math.Abs(den) < 1e-15)
          {
            // Edge along the line: both its ends are cut points.
            double dist = Math.Abs(qx * ld.Y - qy * ld.X) / Math.Sqrt(ld.X * ld.X + ld.Y * ld.Y);
            if (dist <= tol) { double ll = ld.X * ld.X + ld.Y * ld.Y; cuts.Add((qx * ld.X + qy * ld.Y) / ll); cuts.Add(((q.X - lo.X) * ld.X + (q.Y - lo.Y) * ld.Y) / ll); }
            continue;
          }
          double s = (qx * ey - qy * ex) / den, u = (qx * ld.Y - qy * ld.X) / den;
          if (u >= -1e-12 && u <= 1 + 1e-12) cuts.Add(s);
        }
      cuts = cuts.Distinct().OrderBy(x => x).ToList();
      var res = new List<(double, double)>();
      for (int i = 0; i + 1 < cuts.Count; i++)
      {
        if (cuts[i + 1] - cuts[i] < 1e-12) continue;
        var mid = o + d * ((cuts[i] + cuts[i + 1]) / 2);
        if (f.Contains(mid, tol) >= 0)
        {
          if (res.Count > 0 && Math.Abs(res[res.Count - 1].Item2 - cuts[i]) < 1e-12) res[res.Count - 1] = (res[res.Count - 1].Item1, cuts[i + 1]);
          else res.Add((cuts[i], cuts[i + 1]));
        }
      }
      return res;
    }

    public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
    {
      intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
      if (brep == null) return false;
      var segs = new List<Curve>();
      var n = plane.ZAxis;
      foreach (var f in brep.F)
      {
        var fn = f.Normal;
        var dir = Vector3d.CrossProduct(fn, n);
        if (dir.Length < 1e-10) continue; // parallel or coplanar faces give no crossing line
        dir.Unitize();
        var o = OnBothPlanes(fn, f.Outer[0], n, plane.Origin);
        foreach (var (s0, s1) in LineInFace(f, o, dir, tolerance)) segs.Add(new LineCurve(o + dir * s0, o + dir * s1));
      }
      intersectionCurves = segs.Count > 0 ? Curve.JoinCurves(segs, Math.Max(tolerance, 1e-6)) : new Curve[0];
      return true;
    }

    /// <summary>
    /// intersectionPoints is always left empty here, as it is in BrepPlane. RhinoCommon also
    /// reports isolated points where the Breps only touch.
    /// </summary>
    public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
    {
      intersectionCurves = new Curve[0]; intersectionPoints = new Point3d[0];
      if (brepA == null || brepB == null) return false;
      var segs = new List<Curve>();
      foreach (var fa in brepA.F)
        foreach (var fb in brepB.F)
        {
          var na = fa.Normal; var nb = fb.Normal;
          var dir = Vector3d.CrossProduct(na, nb);
          if (dir.Length < 1e-10)
          {
            // Coplanar faces: the outline of their overlap.
            if (Math.Abs((fb.Outer[0] - fa.Outer[0]) * na) <= Math.Max(tolerance, 1e-9)) segs.AddRange(Overlap(fa, fb));
            continue;
          }
          dir.Unitize();
          var o = OnBothPlanes(na, fa.Outer[0], nb, fb.Outer[0]);
          var ra = LineInFace(fa, o, dir, tolerance); var rb = LineInFace(fb, o, dir, tolerance);
          foreach (var (a0, a1) in ra)
            foreach (var (b0, b1) in rb)
            {
              double s0 = Math.Max(a0, b0), s1 = Math.Min(a1, b1);
              if (s1 - s0 > tolerance) segs.Add(new LineCurve(o + dir * s0, o + dir * s1));
            }
        }
      intersectionCurves = segs.Count > 0 ? Curve.JoinCurves(segs, Math.Max(tolerance, 1e-6)) : new Curve[0];
      return true;
    }

    // A point on both planes, each given by its unit normal and a point on it; the planes must not be parallel.
    static Point3d OnBothPlanes(Vector3d n1, Point3d p1, Vector3d n2, Point3d p2)
    {
      double d1 = new Vector3d(p1) * n1, d2 = new Vector3d(p2) * n2;
      double c = n1 * n2, det = 1 - c * c;
      return new Point3d(((d1 - d2 * c) / det) * n1 + ((d2 - d1 * c) / det) * n2);
    }

    // Closed outlines of the overlap of two coplanar faces, in fa's plane.
    static IEnumerable<Curve> Overlap(BrepFace fa, BrepFace fb)
    {
      var pl = fa.FacePlane;
      PathsD Paths(BrepFace f) => new PathsD(f.Loops.Select(l => new PathD(l.Select(p => { var q = pl.ToLocal(p); return new PointD(q.X, q.Y); }))));
      var res = Clipper.Intersect(Paths(fa), Paths(fb), FillRule.EvenOdd, 6);
      foreach (var path in res)
      {
        var pts = Polygon.Clean(path.Select(q => pl.PointAt(q.x, q.y)).ToList(), 1e-9);
        if (pts.Count < 3) continue;
        pts.Add(pts[0]);
        yield return new PolylineCurve(pts);
      }
    }

    /// <summary>
    /// Count here is the number of pairs of non-adjacent segments that come within tolerance of
    /// each other. A crossing at a vertex can therefore add more than one, and nothing else of the
    /// intersections is kept. RhinoCommon returns one event per intersection, with its parameters
    /// and points.
    /// </summary>
    public static CurveIntersections CurveSelf(Curve curve, double tolerance)
    {
      if (curve == null) return null;
      var P = curve.P; int n = P.Count - 1; int count = 0;
      bool closed = curve.Closed;
      for (int i = 0; i < n; i++)
        for (int j = i + 2; j < n; j++)
        {
          if (closed && i == 0 && j == n - 1) continue;
          if (SegmentDistance(P[i], P[i + 1], P[j], P[j + 1]) <= Math.Max(tolerance, 1e-12)) count++;
        }
      return new CurveIntersections(count);
    }
    static double SegmentDistance(Point3d p1, Point3d q1, Point3d p2, Point3d q2)
    {
      // Closest distance between two segments (Ericson, Real-Time Collision Detection 5.1.9).
      Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
      double a = d1 * d1, e = d2 * d2, f = d2 * r, s, t;
      if (a <= 1e-20 && e <= 1e-20) return p1.DistanceTo(p2);
      if (a <= 1e-20) { s = 0; t = Math.Max(0, Math.Min(1, f / e)); }
      else
      {
        double c = d1 * r;
        if (e <= 1e-20) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
        else
        {
          double b = d1 * d2, den = a * e - b * b;
          s = den != 0 ? Math.Max(0, Math.Min(1, (b * f - c * e) / den)) : 0;
          t = (b * s + f) / e;
          if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
          else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
        }
      }
      return (p1 + d1 * s).DistanceTo(p2 + d2 * t);
    }
  }
}
