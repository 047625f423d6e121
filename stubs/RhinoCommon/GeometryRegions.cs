// Stand-in for the host's API (RhinoCommon): planar region work on curves (offset, curve booleans) with Clipper2 in the curve's plane.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
  public partial class Curve
  {
    const int ClipPrecision = 8;

    static PathD ToPath(Plane plane, IEnumerable<Point3d> pts)
    {
      var path = new PathD();
      foreach (var p in pts) { var q = plane.ToLocal(p); path.Add(new PointD(q.X, q.Y)); }
      return path;
    }
    static PolylineCurve FromPath(Plane plane, PathD path, bool ccw)
    {
      var pts = path.Select(p => plane.PointAt(p.x, p.y)).ToList();
      if (Clipper.IsPositive(path) != ccw) pts.Reverse();
      pts = Polygon.Clean(pts, 1e-9);
      if (pts.Count < 3) return null;
      pts.Add(pts[0]);
      return new PolylineCurve(pts);
    }
    static IEnumerable<Curve> Ordered(Plane plane, PathsD paths, bool ccw)
    {
      // Outer boundaries (largest first), then holes.
      return paths.Where(p => p.Count >= 3).OrderByDescending(p => Clipper.IsPositive(p)).ThenByDescending(p => Math.Abs(Clipper.Area(p)))
        .Select(p => FromPath(plane, p, Clipper.IsPositive(p) ? ccw : !ccw)).Where(c => c != null);
    }
    static JoinType Join(CurveOffsetCornerStyle s) => s == CurveOffsetCornerStyle.Round ? JoinType.Round : JoinType.Miter;

    public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
    {
      if (P.Count < 2) return null;
      if (distance == 0) return new[] { DuplicateCurve() };
      if (Closed)
      {
        var path = ToPath(plane, Polygon.OpenLoop(P));
        bool ccw = Clipper.IsPositive(path);
        // Positive distances go to the right of the curve (seen down the plane's normal): outward for a counter-clockwise curve.
        var res = Clipper.InflatePaths(new PathsD { path }, ccw ? distance : -distance, Join(cornerStyle), EndType.Polygon, 1000, ClipPrecision, Math.Max(tolerance, 0.01));
        var curves = Ordered(plane, res, ccw).ToArray();
        // The offset curve lies in the plane at the curve's own height.
        var h = plane.ZAxis * plane.ToLocal(P[0]).Z;
        foreach (var c in curves) c.Translate(h);
        return curves.Length > 0 ? curves : null;
      }
      return new Curve[] { OffsetOpen(plane.ZAxis, distance) };
    }

    public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
    {
      if (P.Count < 2) return null;
      var plane = new Plane(P[0], normal);
      double side;
      if (Closed)
      {
        var local = Polygon.Flat(plane, P);
        bool inside = Polygon.Inside2d(local, Polygon.Flat(plane, directionPoint));
        bool ccw = Polygon.SignedArea2d(local) > 0;
        // Right of a counter-clockwise curve is outside.
        side = inside == ccw ? -1 : 1;
      }
      else
      {
        ClosestPoint(directionPoint, out var t);
        int i = Math.Min((int)Math.Floor(t), P.Count - 2);
        var tan = P[i + 1] - P[i];
        var right = Vector3d.CrossProduct(tan, plane.ZAxis);
        side = (directionPoint - PointAt(t)) * right >= 0 ? 1 : -1;
      }
      return Offset(plane, side * Math.Abs(distance), tolerance, cornerStyle);
    }

    Curve OffsetOpen(Vector3d n, double distance)
    {
      // Each segment moves to its right by distance; neighbouring offset lines meet at their intersection.
      var shifted = new List<(Point3d a, Point3d b)>();
      for (int i = 0; i + 1 < P.Count; i++)
      {
        var t = P[i + 1] - P[i];
        if (t.Length <= 0) continue;
        var r = Vector3d.CrossProduct(t, n); r.Unitize();
        shifted.Add((P[i] + r * distance, P[i + 1] + r * distance));
      }
      if (shifted.Count == 0) return null;
      var pts = new List<Point3d> { shifted[0].a };
      for (int i = 0; i + 1 < shifted.Count; i++)
      {
        var (a, b) = shifted[i]; var (c, d) = shifted[i + 1];
        var u = b - a; var v = d - c; var w = a - c;
        double den = (u * u) * (v * v) - (u * v) * (u * v);
        if (Math.Abs(den) < 1e-12) { pts.Add(b); continue; }
        double s = ((u * v) * (v * w) - (v * v) * (u * w)) / den;
        pts.Add(a + u * s);
      }
      pts.Add(shifted[shifted.Count - 1].b);
      return new PolylineCurve(pts);
    }

    public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
    {
      var list = curves.Where(c => c != null && c.Closed).ToList();
      if (list.Count == 0 || !list[0].TryGetPlane(out var plane)) return new Curve[0];
      var paths = new PathsD(list.Select(c => ToPath(plane, Polygon.OpenLoop(c.P))));
      bool ccw = Clipper.IsPositive(paths[0]);
      var res = Clipper.Union(new PathsD(paths.Select(p => Clipper.IsPositive(p) ? p : Clipper.ReversePath(p))), new PathsD(), FillRule.NonZero, ClipPrecision);
      return Ordered(plane, res, ccw).ToArray();
    }

    public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance)
    {
      if (curveA == null || !curveA.Closed || !curveA.TryGetPlane(out var plane)) return new Curve[0];
      var a = ToPath(plane, Polygon.OpenLoop(curveA.P));
      bool ccw = Clipper.IsPositive(a);
      if (!ccw) a = Clipper.ReversePath(a);
      var clips = new PathsD();
      if (curveB != null && curveB.Closed)
      {
        var b = ToPath(plane, Polygon.OpenLoop(curveB.P));
        clips.Add(Clipper.IsPositive(b) ? b : Clipper.ReversePath(b));
      }
      var res = Clipper.Difference(new PathsD { a }, clips, FillRule.NonZero, ClipPrecision);
      return Ordered(plane, res, ccw).ToArray();
    }
  }
}
