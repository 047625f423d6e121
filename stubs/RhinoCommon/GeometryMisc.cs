// Stand-in for the host's API (RhinoCommon): points, text dots, text entities and area mass properties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public partial class Point
  {
    internal Point(Point3d location) { Location = location; }
    public Point3d Location { get; internal set; }
    internal override IEnumerable<Point3d> AllPoints() { yield return Location; }
    internal override void ApplyTransform(Transform xform) { Location = xform.Apply(Location); }
    internal override GeometryBase Copy() => (GeometryBase)MemberwiseClone();
  }

  public partial class TextDot
  {
    public TextDot(string text, Point3d location) { Text = text; Point = location; }
    public Point3d Point { get; internal set; }
    public string Text { get; }
    internal override IEnumerable<Point3d> AllPoints() { yield return Point; }
    internal override void ApplyTransform(Transform xform) { Point = xform.Apply(Point); }
    internal override GeometryBase Copy() => (GeometryBase)MemberwiseClone();
  }

  public abstract partial class AnnotationBase
  {
    public string PlainText { get; internal set; }
    public Plane Plane { get; internal set; }
    internal override IEnumerable<Point3d> AllPoints() { yield return Plane.Origin; }
    internal override void ApplyTransform(Transform xform)
    {
      var p = Plane;
      Plane = new Plane(xform.Apply(p.Origin), xform.Apply(p.XAxis), xform.Apply(p.YAxis));
    }
    internal override GeometryBase Copy() => (GeometryBase)MemberwiseClone();
  }

  public partial class TextEntity
  {
    internal TextEntity(Plane plane, string text) { Plane = plane; PlainText = text; }
  }

  public partial class AreaMassProperties
  {
    AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
    public double Area { get; }
    public Point3d Centroid { get; }

    public static AreaMassProperties Compute(Curve closedPlanarCurve)
    {
      if (closedPlanarCurve == null || !closedPlanarCurve.Closed || !closedPlanarCurve.TryGetPlane(out var plane)) return null;
      double a = Polygon.AreaCentroid(plane, Polygon.OpenLoop(closedPlanarCurve.P), null, out var c);
      return a > 0 ? new AreaMassProperties(a, c) : null;
    }
    public static AreaMassProperties Compute(Brep brep)
    {
      if (brep == null || brep.F.Count == 0) return null;
      double A = 0, x = 0, y = 0, z = 0;
      foreach (var f in brep.F)
      {
        double a = f.Area(out var c);
        A += a; x += a * c.X; y += a * c.Y; z += a * c.Z;
      }
      return A > 0 ? new AreaMassProperties(A, new Point3d(x / A, y / A, z / A)) : null;
    }
    public static AreaMassProperties Compute(Surface surface) => surface == null ? null : Compute(surface.ToBrep());
  }
}
