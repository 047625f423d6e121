// Stand-in for the host's API (RhinoCommon): GeometryBase and the curve classes, all held as polylines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Collections
{
  public partial class Point3dList : List<Rhino.Geometry.Point3d>
  {
    internal Point3dList() { }
    internal Point3dList(IEnumerable<Rhino.Geometry.Point3d> collection) : base(collection) { }
  }
}

namespace Rhino.Geometry
{
  public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
  public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
  public enum CurveOffsetCornerStyle { Sharp = 1, Round = 2 }
  public enum Continuity { Gsmooth_continuous = 12 }

  public abstract partial class GeometryBase
  {
    internal abstract IEnumerable<Point3d> AllPoints();
    internal abstract void ApplyTransform(Transform xform);
    internal abstract GeometryBase Copy();
    public GeometryBase Duplicate() => Copy();
    /// <summary>
    /// accurate is ignored in this stub. Every shape here is held as points, so the box is the
    /// tight one either way. RhinoCommon uses the flag to choose between a fast and a tight box on
    /// true curves and surfaces.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(AllPoints());
    public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
    {
      var local = BoundingBox.Of(AllPoints().Select(plane.ToLocal));
      worldBox = local.IsValid ? new Box(plane, new Interval(local.Min.X, local.Max.X), new Interval(local.Min.Y, local.Max.Y), new Interval(local.Min.Z, local.Max.Z)) : new Box();
      return local;
    }
    public bool Transform(Transform xform) { ApplyTransform(xform); return true; }
    public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
    public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) => Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
    public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));
  }

  public partial class Curve
  {
    internal const double JoinTol = 0.0021;
    internal List<Point3d> P = new List<Point3d>();
    internal Curve() { }
    internal static PolylineCurve Make(IEnumerable<Point3d> pts) => new PolylineCurve(pts);

    internal override IEnumerable<Point3d> AllPoints() => P;
    internal override void ApplyTransform(Transform xform) { for (int i = 0; i < P.Count; i++) P[i] = xform.Apply(P[i]); }
    internal override GeometryBase Copy() { var c = (Curve)MemberwiseClone(); c.P = new List<Point3d>(P); return c; }
    public Curve DuplicateCurve() => (Curve)Copy();

    internal bool Closed => P.Count > 3 && P[0].DistanceTo(P[P.Count - 1]) <= 1e-9;
    public bool IsClosed => Closed;
    public Interval Domain => new Interval(0, Math.Max(P.Count - 1, 0));
    public Point3d PointAtStart => P.Count > 0 ? P[0] : Point3d.Unset;
    public Point3d PointAtEnd => P.Count > 0 ? P[P.Count - 1] : Point3d.Unset;
    public Point3d PointAt(double t)
    {
      if (P.Count == 0) return Point3d.Unset;
      if (P.Count == 1) return P[0];
      int i = (int)Math.Floor(t);
      if (i < 0) i = 0;
      if (i > P.Count - 2) i = P.Count - 2;
      double f = t - i;
      return P[i] + (P[i + 1] - P[i]) * f;
    }
    public double GetLength() { double l = 0; for (int i = 1; i < P.Count; i++) l += P[i - 1].DistanceTo(P[i]); return l; }
    internal double ParameterAtLength(double s)
    {
      if (P.Count < 2) return 0;
      for (int i = 1; i < P.Count; i++)
      {
        double d = P[i - 1].DistanceTo(P[i]);
        if (s <= d || i == P.Count - 1) return d <= 0 ? i - 1 : i - 1 + Math.Max(0, Math.Min(1, s / d));
        s -= d;
      }
      return P.Count - 1;
    }
    public Point3d PointAtNormalizedLength(double length) => PointAt(ParameterAtLength(length * GetLength()));

    public bool ClosestPoint(Point3d testPoint, out double t)
    {
      t = 0;
      if (P.Count == 0) return false;
      if (P.Count == 1) return true;
      double best = double.MaxValue;
      for (int i = 0; i + 1 < P.Count; i++)
      {
        double f = Polygon.SegmentParam(P[i], P[i + 1], testPoint);
        double d = testPoint.DistanceTo(P[i] + (P[i + 1] - P[i]) * f);
        if (d < best) { best = d; t = i + f; }
      }
      return true;
    }
    public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
    {
      if (!ClosestPoint(testPoint, out t)) return false;
      return maximumDistance <= 0 || testPoint.DistanceTo(PointAt(t)) <= maximumDistance;
    }

    public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, 1.490116119385e-8);
    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
      if (!Closed) return PointContainment.Unset;
      var poly = Polygon.Flat(plane, P);
      var q = Polygon.Flat(plane, testPoint);
      for (int i = 0; i + 1 < poly.Count; i++)
        if (Polygon.DistanceToSegment(poly[i], poly[i + 1], q) <= tolerance) return PointContainment.Coincident;
      return Polygon.Inside2d(poly, q) ? PointContainment.Inside : PointContainment.Outside;
    }

    public CurveOrientation ClosedCurveOrientation(Plane plane)
    {
      if (!Closed) return CurveOrientation.Undefined;
      double a = Polygon.SignedArea2d(P.Select(p => plane.ToLocal(p)).ToList());
      return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
    }

    public bool Reverse() { P.Reverse(); return true; }

    public bool MakeClosed(double tolerance)
    {
      // As the host: a polyline needs three segments; the end point moves onto the start point.
      if (Closed) return true;
      if (P.Count < 4) return false;
      if (tolerance > 0 && P[0].DistanceTo(P[P.Count - 1]) > tolerance) return false;
      P[P.Count - 1] = P[0];
      return true;
    }

    public bool IsPolyline() => P.Count >= 2;
    public bool TryGetPolyline(out Polyline polyline)
    {
      polyline = new Polyline(P);
      return P.Count >= 2;
    }

    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-6);
    internal bool TryGetPlane(out Plane plane, double tolerance)
    {
      plane = Plane.WorldXY;
      if (P.Count < 2) return false;
      var n = Polygon.Newell(P);
      if (n.Length < 1e-12)
      {
        // Collinear points: a plane that holds the line.
        var d = P[P.Count - 1] - P[0];
        if (d.Length <= 0) return false;
        var perp = Vector3d.Perpendicular(d);
        plane = new Plane(P[0], d, Vector3d.CrossProduct(perp, d));
        return true;
      }
      var c = Polygon.Average(Closed ? P.Take(P.Count - 1) : P);
      plane = new Plane(c, n);
      foreach (var p in P) if (Math.Abs(plane.DistanceTo(p)) > Math.Max(tolerance, 1e-9)) return false;
      return true;
    }

    /// <summary>
    /// continuityType is ignored in this stub. Any interior vertex where the direction turns, or
    /// folds back, counts as a break. RhinoCommon tests the asked continuity level on the true
    /// curve.
    /// </summary>
    public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
    {
      t = -1.23432101234321e+308;
      double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
      for (int i = 1; i + 1 < P.Count; i++)
      {
        if (i <= lo + 1e-9 || i >= hi - 1e-9) continue;
        if (IsKink(i)) { t = i; return true; }
      }
      return false;
    }
    internal bool IsKink(int i)
    {
      var a = P[i] - P[i - 1]; var b = P[i + 1] - P[i];
      if (!a.Unitize() || !b.Unitize()) return false;
      return Vector3d.CrossProduct(a, b).Length > 1e-9 || a * b < 0;
    }

    public Curve[] Split(IEnumerable<double> t)
    {
      var ts = t.Where(x => x > 1e-9 && x < P.Count - 1 - 1e-9).Distinct().OrderBy(x => x).ToList();
      if (ts.Count == 0) return new Curve[0];
      var cuts = new List<double> { 0 };
      cuts.AddRange(ts);
      cuts.Add(P.Count - 1);
      var pieces = new List<Curve>();
      for (int k = 0; k + 1 < cuts.Count; k++) pieces.Add(SubCurve(cuts[k], cuts[k + 1]));
      if (Closed && pieces.Count > 1)
      {
        // A closed curve's seam is no split point: the last piece runs on into the first.
        var last = pieces[pieces.Count - 1]; var first = pieces[0];
        var joined = new List<Point3d>(last.P);
        joined.AddRange(first.P.Skip(1));
        pieces.RemoveAt(pieces.Count - 1);
        pieces[0] = Make(joined);
      }
      return pieces.ToArray();
    }
    internal Curve SubCurve(double a, double b)
    {
      var pts = new List<Point3d> { PointAt(a) };
      for (int i = (int)Math.Floor(a) + 1; i < b - 1e-9; i++) pts.Add(P[i]);
      pts.Add(PointAt(b));
      return Make(pts);
    }

    /// <summary>
    /// Only maximumLength is used here: tolerance, angleTolerance and minimumLength are ignored,
    /// unlike RhinoCommon, which honours them. Each segment is cut into equal pieces no longer than
    /// maximumLength. With maximumLength zero or less, the result holds the same points as the
    /// curve.
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
      var pts = new List<Point3d>();
      for (int i = 0; i < P.Count; i++)
      {
        if (i > 0 && maximumLength > 0)
        {
          double d = P[i - 1].DistanceTo(P[i]);
          int n = (int)Math.Ceiling(d / maximumLength - 1e-9);
          for (int k = 1; k < n; k++) pts.Add(P[i - 1] + (P[i] - P[i - 1]) * ((double)k / n));
        }
        pts.Add(P[i]);
      }
      return new PolylineCurve(pts);
    }

    /// <summary>
    /// degree and preserveTangents are ignored in this stub. It samples pointCount points spaced
    /// evenly by length along the polyline, and these points become the control points. RhinoCommon
    /// returns a NURBS curve of the asked degree, whose control points in general do not lie on the
    /// curve.
    /// </summary>
    public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents)
    {
      if (pointCount < 2 || P.Count < 2) return null;
      var pts = new List<Point3d>();
      for (int i = 0; i < pointCount; i++) pts.Add(PointAtNormalizedLength((double)i / (pointCount - 1)));
      if (Closed) pts[pts.Count - 1] = pts[0];
      return new NurbsCurve(pts);
    }

    public static Curve ProjectToPlane(Curve curve, Plane plane)
    {
      if (curve == null) return null;
      var c = curve.DuplicateCurve();
      for (int i = 0; i < c.P.Count; i++) c.P[i] = plane.ClosestPoint(c.P[i]);
      return c;
    }

    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, JoinTol);
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
    {
      if (joinTolerance <= 0) joinTolerance = JoinTol;
      var pool = inputCurves.Where(c => c != null && c.P.Count >= 2).Select(c => new List<Point3d>(c.P)).ToList();
      var used = new bool[pool.Count];
      var result = new List<Curve>();
      for (int s = 0; s < pool.Count; s++)
      {
        if (used[s]) continue;
        used[s] = true;
        var chain = new List<Point3d>(pool[s]);
        bool grew = true;
        while (grew && !(chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= joinTolerance))
        {
          grew = false;
          for (int k = 0; k < pool.Count && !grew; k++)
          {
            if (used[k]) continue;
            var c = pool[k];
            Point3d end = chain[chain.Count - 1], start = chain[0];
            if (end.DistanceTo(c[0]) <= joinTolerance) { chain.AddRange(c.Skip(1)); }
            else if (end.DistanceTo(c[c.Count - 1]) <= joinTolerance) { chain.AddRange(Enumerable.Reverse(c).Skip(1)); }
            else if (start.DistanceTo(c[c.Count - 1]) <= joinTolerance) { chain.InsertRange(0, c.Take(c.Count - 1)); }
            else if (start.DistanceTo(c[0]) <= joinTolerance) { chain.InsertRange(0, Enumerable.Reverse(c).Take(c.Count - 1)); }
            else continue;
            used[k] = true; grew = true;
          }
        }
        if (chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= joinTolerance) chain[chain.Count - 1] = chain[0];
        result.Add(Make(chain));
      }
      return result.ToArray();
    }
  }

  public partial class PolylineCurve
  {
    public PolylineCurve() { }
    public PolylineCurve(IEnumerable<Point3d> points) { P.AddRange(points); }
    public int PointCount => P.Count;
    public Point3d Point(int index) => P[index];
    public Polyline ToPolyline() => new Polyline(P);
  }

  public partial class LineCurve
  {
    public LineCurve(Line line) : this(line.From, line.To) { }
    public LineCurve(Point3d from, Point3d to) { P.Add(from); P.Add(to); }
  }

  public partial class NurbsCurve
  {
    internal NurbsCurve(IEnumerable<Point3d> points) { P.AddRange(points); }
    public Collections.NurbsCurvePointList Points => new Collections.NurbsCurvePointList(this);
  }

  public partial struct ControlPoint
  {
    internal ControlPoint(Point3d location) { Location = location; }
    public Point3d Location { get; }
  }

  public partial class Polyline : Rhino.Collections.Point3dList
  {
    internal Polyline() { }
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
    public Polyline Duplicate() => new Polyline(this);
    public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    public static Polyline CreateInscribedPolygon(Circle circle, int sideCount)
    {
      var pl = new Polyline();
      if (sideCount < 3) return pl;
      for (int i = 0; i <= sideCount; i++)
      {
        double a = 2 * Math.PI * (i % sideCount) / sideCount;
        pl.Add(circle.Plane.PointAt(circle.Radius * Math.Cos(a), circle.Radius * Math.Sin(a)));
      }
      return pl;
    }
  }
}

namespace Rhino.Geometry.Collections
{
  public partial class NurbsCurvePointList
  {
    readonly NurbsCurve _c;
    internal NurbsCurvePointList(NurbsCurve c) { _c = c; }
    public int Count => _c.P.Count;
    public ControlPoint this[int index] => new ControlPoint(_c.P[index]);
  }
}
