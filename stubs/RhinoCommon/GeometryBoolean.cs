// Stand-in for the host's API (RhinoCommon): solid booleans of planar-faced Breps (BSP-tree CSG, then pieces merged back into whole faces), contours and face offsets.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
  public partial class Brep
  {
    /// <summary>
    /// The tolerance argument here only sets the smallest volume a result piece may have. Splitting
    /// and merging use fixed 1e-6 values. In RhinoCommon the tolerance governs the intersection
    /// itself.
    /// </summary>
    public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
    {
      var list = breps?.Where(b => b != null).ToList();
      if (list == null || list.Count == 0 || list.Any(b => !b.IsSolid)) return null;
      var polys = Csg.FromBrep(list[0], 0);
      int tag = list[0].F.Count;
      for (int i = 1; i < list.Count; i++)
      {
        var other = Csg.FromBrep(list[i], tag);
        tag += list[i].F.Count;
        polys = Csg.Union(polys, other);
      }
      var res = Csg.ToBreps(polys, tolerance);
      return res.Length > 0 ? res : null;
    }

    public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance, true);
    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => CreateBooleanDifference(firstSet, secondSet, tolerance, true);
    /// <summary>
    /// This stub ignores manifoldOnly, whereas RhinoCommon's boolean difference takes it into
    /// account. The tolerance only sets the smallest volume kept, as in the union.
    /// </summary>
    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance, bool manifoldOnly)
    {
      var a = firstSet?.Where(b => b != null).ToList();
      var b2 = secondSet?.Where(b => b != null).ToList();
      if (a == null || b2 == null || a.Count == 0 || a.Concat(b2).Any(x => !x.IsSolid)) return null;
      var result = new List<Brep>();
      foreach (var first in a)
      {
        var polys = Csg.FromBrep(first, 0);
        int tag = first.F.Count;
        var box = first.GetBoundingBox(true);
        foreach (var s in b2)
        {
          if (!Overlap(box, s.GetBoundingBox(true), tolerance)) continue;
          polys = Csg.Subtract(polys, Csg.FromBrep(s, tag));
          tag += s.F.Count;
        }
        result.AddRange(Csg.ToBreps(polys, tolerance));
      }
      return result.Count > 0 ? result.ToArray() : null;
    }

    public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) => CreateBooleanIntersection(new[] { firstBrep }, new[] { secondBrep }, tolerance);
    public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
    {
      var a = firstSet?.Where(b => b != null).ToList();
      var b2 = secondSet?.Where(b => b != null).ToList();
      if (a == null || b2 == null || a.Count == 0 || b2.Count == 0) return null;
      var result = new List<Brep>();
      foreach (var first in a)
        foreach (var s in b2)
        {
          if (!Overlap(first.GetBoundingBox(true), s.GetBoundingBox(true), tolerance)) continue;
          bool fs = first.IsSolid, ss = s.IsSolid;
          if (fs && ss)
          {
            var polys = Csg.Intersect(Csg.FromBrep(first, 0), Csg.FromBrep(s, first.F.Count));
            result.AddRange(Csg.ToBreps(polys, tolerance));
          }
          else if (fs != ss)
          {
            // A solid and an open surface: the part of the surface inside the solid or lying on its boundary.
            var solid = fs ? first : s; var open = fs ? s : first;
            result.AddRange(Csg.ToSurfaces(Csg.InsideOrOn(Csg.FromBrep(solid, 0), Csg.FromBrep(open, 0)), tolerance));
          }
        }
      return result.Count > 0 ? result.ToArray() : null;
    }

    static bool Overlap(BoundingBox a, BoundingBox b, double tol) =>
      a.Min.X <= b.Max.X + tol && b.Min.X <= a.Max.X + tol && a.Min.Y <= b.Max.Y + tol && b.Min.Y <= a.Max.Y + tol && a.Min.Z <= b.Max.Z + tol && b.Min.Z <= a.Max.Z + tol;

    public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
    {
      Intersection.BrepPlane(brepToContour, sectionPlane, 1e-6, out var curves, out _);
      return curves ?? new Curve[0];
    }

    /// <summary>
    /// This stub ignores offsetTolerance, unlike RhinoCommon, which fits the offset surface to it.
    /// Here faces are planar, so the face is moved exactly along its normal. With bothSides and
    /// createSolid, the solid runs from minus offsetDistance to plus offsetDistance.
    /// </summary>
    public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
    {
      if (face == null || offsetDistance == 0) return null;
      var n = face.Normal;
      if (!createSolid)
      {
        var b = face.DuplicateFace(false);
        b.Translate(n * offsetDistance);
        return b;
      }
      var outer = bothSides ? face.Outer.Select(p => p - n * offsetDistance).ToList() : new List<Point3d>(face.Outer);
      var inner = face.Inner.Select(l => bothSides ? l.Select(p => p - n * offsetDistance).ToList() : new List<Point3d>(l)).ToList();
      return ExtrudeLoops(outer, inner, n * (bothSides ? 2 * offsetDistance : offsetDistance), true);
    }

    // Merges adjacent coplanar faces; with tags, only faces of one tag are merged together.
    internal bool MergeFaces(double tolerance, IList<int> tags)
    {
      if (tags == null) return MergeCoplanarFaces(tolerance);
      bool any = false;
      var merged = new List<BrepFace>();
      foreach (var g in Enumerable.Range(0, F.Count).GroupBy(i => tags[i]).ToList())
      {
        var sub = new Brep();
        foreach (var i in g) sub.F.Add(F[i]);
        sub.Renumber();
        if (sub.MergeCoplanarFaces(tolerance)) any = true;
        merged.AddRange(sub.F);
      }
      F = merged;
      Renumber();
      return any;
    }
  }

  // BSP-tree CSG on convex polygons (after csg.js, Evan Wallace, MIT), with a tag naming the source face.
  internal static class Csg
  {
    const double Eps = 1e-6;
    internal sealed class CPlane
    {
      public Vector3d N; public double W;
      public CPlane Flipped() => new CPlane { N = -N, W = -W };
    }
    internal sealed class CPoly
    {
      public List<Point3d> V; public CPlane Plane; public int Tag;
      public CPoly Flipped() { var v = new List<Point3d>(V); v.Reverse(); return new CPoly { V = v, Plane = Plane.Flipped(), Tag = Tag }; }
    }

    internal static List<CPoly> FromBrep(Brep b, int tagOffset)
    {
      var res = new List<CPoly>();
      foreach (var f in b.F)
      {
        if (f.Outer.Count < 3) continue;
        var n = f.Normal;
        var plane = new CPlane { N = n, W = n * new Vector3d(f.Outer[0]) };
        var loops = f.Loops.ToList();
        var pts = loops.SelectMany(l => l).ToList();
        foreach (var t in Mesh.Triangulate(f.FacePlane, loops))
          res.Add(new CPoly { V = new List<Point3d> { pts[t[0]], pts[t[1]], pts[t[2]] }, Plane = plane, Tag = tagOffset + f.Index });
      }
      return res;
    }

    static void Split(CPlane pl, CPoly poly, List<CPoly> cf, List<CPoly> cb, List<CPoly> front, List<CPoly> back)
    {
      const int COP = 0, FR = 1, BK = 2, SP = 3;
      int type = 0; var types = new int[poly.V.Count];
      for (int i = 0; i < poly.V.Count; i++)
      {
        double t = pl.N * new Vector3d(poly.V[i]) - pl.W;
        int ty = t < -Eps ? BK : t > Eps ? FR : COP;
        type |= ty; types[i] = ty;
      }
      switch (type)
      {
        case COP: (pl.N * poly.Plane.N > 0 ? cf : cb).Add(poly); break;
        case FR: front.Add(poly); break;
        case BK: back.Add(poly); break;
        default:
          var f = new List<Point3d>(); var b = new List<Point3d>();
          for (int i = 0; i < poly.V.Count; i++)
          {
            int j = (i + 1) % poly.V.Count;
            int ti = types[i], tj = types[j]; var vi = poly.V[i]; var vj = poly.V[j];
            if (ti != BK) f.Add(vi);
            if (ti != FR) b.Add(vi);
            if ((ti | tj) == SP)
            {
              double t = (pl.W - pl.N * new Vector3d(vi)) / (pl.N * (vj - vi));
              var v = vi + (vj - vi) * t;
              f.Add(v); b.Add(v);
            }
          }
          if (f.Count >= 3) front.Add(new CPoly { V = f, Plane = poly.Plane, Tag = poly.Tag });
          if (b.Count >= 3) back.Add(new CPoly { V = b, Plane = poly.Plane, Tag = poly.Tag });
          break;
      }
    }

    sealed class Node
    {
      CPlane _plane; Node _front, _back; List<CPoly> _polys = new List<CPoly>();
      public Node(List<CPoly> polys) { if (polys != null) Build(polys); }
      public void Invert()
      {
        var stack = new Stack<Node>(); stack.Push(this);
        while (stack.Count > 0)
        {
          var n = stack.Pop();
          n._polys = n._polys.Select(p => p.Flipped()).ToList();
          if (n._plane != null) n._plane = n._plane.Flipped();
          var t = n._front; n._front = n._back; n._back = t;
          if (n._front != null) stack.Push(n._front);
          if (n._back != null) stack.Push(n._back);
        }
      }
      public List<CPoly> ClipPolygons(List<CPoly> polys)
      {
        if (_plane == null) return new List<CPoly>(polys);
        var f = new List<CPoly>(); var b = new List<CPoly>();
        foreach (var p in polys) Split(_plane, p, f, b, f, b);
        if (_front != null) f = _front.ClipPolygons(f);
        b = _back != null ? _back.ClipPolygons(b) : new List<CPoly>();
        f.AddRange(b);
        return f;
      }
      public void ClipTo(Node bsp)
      {
        var stack = new Stack<Node>(); stack.Push(this);
        while (stack.Count > 0)
        {
          var n = stack.Pop();
          n._polys = bsp.ClipPolygons(n._polys);
          if (n._front != null) stack.Push(n._front);
          if (n._back != null) stack.Push(n._back);
        }
      }
      // Keeps the parts inside the solid; pieces lying in a node's plane count as inside there.
      public List<CPoly> KeepInside(List<CPoly> polys)
      {
        if (_plane == null) return new List<CPoly>();
        var f = new List<CPoly>(); var b = new List<CPoly>();
        foreach (var p in polys) Split(_plane, p, b, b, f, b);
        f = _front != null ? _front.KeepInside(f) : new List<CPoly>();
        if (_back != null) b = _back.KeepInside(b);
        f.AddRange(b);
        return f;
      }
      public List<CPoly> AllPolygons()
      {
        var res = new List<CPoly>(); var stack = new Stack<Node>(); stack.Push(this);
        while (stack.Count > 0)
        {
          var n = stack.Pop();
          res.AddRange(n._polys);
          if (n._front != null) stack.Push(n._front);
          if (n._back != null) stack.Push(n._back);
        }
        return res;
      }
      public void Build(List<CPoly> polys)
      {
        var work = new Stack<(Node, List<CPoly>)>(); work.Push((this, polys));
        while (work.Count > 0)
        {
          var (n, ps) = work.Pop();
          if (ps.Count == 0) continue;
          if (n._plane == null) n._plane = ps[0].Plane;
          var f = new List<CPoly>(); var b = new List<CPoly>();
          foreach (var p in ps) Split(n._plane, p, n._polys, n._polys, f, b);
          if (f.Count > 0) { if (n._front == null) n._front = new Node(null); work.Push((n._front, f)); }
          if (b.Count > 0) { if (n._back == null) n._back = new Node(null); work.Push((n._back, b)); }
        }
      }
    }

    internal static List<CPoly> Union(List<CPoly> pa, List<CPoly> pb)
    {
      var a = new Node(pa); var b = new Node(pb);
      a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
      a.Build(b.AllPolygons());
      return a.AllPolygons();
    }
    internal static List<CPoly> Subtract(List<CPoly> pa, List<CPoly> pb)
    {
      var a = new Node(pa); var b = new Node(pb);
      a.Invert(); a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
      a.Build(b.AllPolygons()); a.Invert();
      return a.AllPolygons();
    }
    internal static List<CPoly> Intersect(List<CPoly> pa, List<CPoly> pb)
    {
      var a = new Node(pa); var b = new Node(pb);
      a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a);
      a.Build(b.AllPolygons()); a.Invert();
      return a.AllPolygons();
    }

    internal static List<CPoly> InsideOrOn(List<CPoly> solid, List<CPoly> surface) => new Node(solid).KeepInside(surface);

    // Open pieces back to surfaces: pieces of one source face merged, then split into connected parts.
    internal static Brep[] ToSurfaces(List<CPoly> polys, double tolerance)
    {
      double minArea = Math.Max(tolerance, 1e-6);
      return Pieces(polys).Where(b => b.GetArea() > minArea * minArea).ToArray();
    }

    // Polygons back to Breps: pieces of one source face merged into whole faces, then split into connected solids.
    internal static Brep[] ToBreps(List<CPoly> polys, double tolerance)
    {
      double minVol = Math.Max(tolerance, 1e-6);
      minVol = minVol * minVol * minVol;
      return Pieces(polys).Where(b => b.IsSolid && Math.Abs(b.Volume()) > minVol).ToArray();
    }

    static Brep[] Pieces(List<CPoly> polys)
    {
      var all = new Brep();
      var tags = new List<int>();
      foreach (var p in polys)
      {
        var f = all.AddFace(p.V, null);
        if (f == null || f.Area(out _) <= 1e-12) { if (f != null) all.F.RemoveAt(all.F.Count - 1); continue; }
        tags.Add(p.Tag);
      }
      if (all.F.Count == 0) return new Brep[0];
      all.MergeFaces(1e-6, tags);
      return Brep.JoinBreps(new[] { all }, Brep.TopoTol) ?? new Brep[0];
    }
  }
}
