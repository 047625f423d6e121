// Stand-in for the host's API (RhinoCommon): Brep as planar faces (outer and inner loops), with surfaces, extrusions and the derived topology.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
  /// <summary>
  /// This stub's ComponentIndex is empty, unlike RhinoCommon's, which carries a component type and
  /// an index. Anything that reads ci from ClosestPoint gets nothing useful.
  /// </summary>
  public struct ComponentIndex { }

  public abstract partial class GeometryBase
  {
    internal virtual bool CheckValid() => true;
    public bool IsValid => CheckValid();
  }

  public partial class Surface
  {
    Plane _frame; Interval _u = new Interval(0, 1), _v = new Interval(0, 1); internal Brep _form;
    internal Surface() { }
    internal Surface(Plane frame, Interval u, Interval v, Brep form) { _frame = frame; _u = u; _v = v; _form = form; }
    internal virtual Plane Frame => _frame;
    internal virtual Interval SU => _u;
    internal virtual Interval SV => _v;
    internal virtual Brep MakeBrep() => _form?.DuplicateBrep();

    internal override IEnumerable<Point3d> AllPoints() => MakeBrep()?.AllPoints() ?? Enumerable.Empty<Point3d>();
    internal override void ApplyTransform(Transform xform)
    {
      var f = Frame;
      _frame = new Plane(xform.Apply(f.Origin), xform.Apply(f.XAxis), xform.Apply(f.YAxis));
      _form?.ApplyTransform(xform);
    }
    internal override GeometryBase Copy() { var s = (Surface)MemberwiseClone(); s._form = _form?.DuplicateBrep(); return s; }

    /// <summary>
    /// This stub always gives 0 to 1 and ignores direction. PointAt then scales u and v across the
    /// frame's extents. In RhinoCommon the domain comes from the surface's own parameterization,
    /// and PointAt takes values in that domain.
    /// </summary>
    public Interval Domain(int direction) => new Interval(0, 1);
    public Point3d PointAt(double u, double v) => Frame.PointAt(SU.T0 + u * SU.Length, SV.T0 + v * SV.Length);
    /// <summary>
    /// This stub returns the frame's z axis for every u and v. For an extrusion of a bent profile,
    /// that is only the first face's normal, not the normal at the point as in RhinoCommon.
    /// </summary>
    public Vector3d NormalAt(double u, double v) => Frame.ZAxis;
    public bool FrameAt(double u, double v, out Plane frame)
    {
      var f = Frame;
      frame = new Plane(PointAt(u, v), f.XAxis, f.YAxis);
      return f.IsValid;
    }
    public bool IsPlanar() => IsPlanar(1e-6);
    public bool IsPlanar(double tolerance)
    {
      var b = MakeBrep();
      if (b == null || b.F.Count == 0) return true;
      var pl = new Plane(b.F[0].Outer[0], b.F[0].Normal);
      return b.F.All(f => f.Outer.Concat(f.Inner.SelectMany(l => l)).All(p => Math.Abs(pl.DistanceTo(p)) <= tolerance));
    }
    public Brep ToBrep() => MakeBrep();

    /// <summary>
    /// This stub takes only the profile's P points, so a curved profile becomes flat quad faces
    /// between those points. RhinoCommon builds one smooth extrusion surface.
    /// </summary>
    public static Surface CreateExtrusion(Curve profile, Vector3d direction)
    {
      if (profile == null || profile.P.Count < 2 || direction.Length <= 0) return null;
      var b = new Brep();
      var pts = profile.P;
      for (int i = 0; i + 1 < pts.Count; i++)
        if (pts[i].DistanceTo(pts[i + 1]) > 1e-12) b.AddFace(new List<Point3d> { pts[i], pts[i + 1], pts[i + 1] + direction, pts[i] + direction }, null);
      if (b.F.Count == 0) return null;
      b.Orient();
      var f0 = b.F[0];
      return new Surface(f0.Frame, f0.SU, f0.SV, b);
    }
  }

  public partial class BrepFace
  {
    internal Brep Owner; internal int Index;
    internal List<Point3d> Outer; internal List<List<Point3d>> Inner;
    internal BrepFace(Brep owner, int index, List<Point3d> outer, List<List<Point3d>> inner) { Owner = owner; Index = index; Outer = outer; Inner = inner; }
    public int FaceIndex => Index;
    public Brep Brep => Owner;
    /// <summary>
    /// This stub always says false, unlike RhinoCommon, where a face can be reversed against its
    /// surface. Here the loop order itself is reversed instead.
    /// </summary>
    public bool OrientationIsReversed => false;

    internal Vector3d Normal { get { var n = Polygon.Newell(Outer); n.Unitize(); return n; } }
    internal Plane FacePlane => new Plane(Outer[0], Normal);
    internal IEnumerable<List<Point3d>> Loops => new[] { Outer }.Concat(Inner);
    internal BrepFace CopyTo(Brep b) => new BrepFace(b, b.F.Count, new List<Point3d>(Outer), Inner.Select(l => new List<Point3d>(l)).ToList());
    internal void Reverse() { Outer.Reverse(); foreach (var l in Inner) l.Reverse(); }
    internal override Plane Frame
    {
      get
      {
        // x along the longest straight run of the outer loop; z is the outward normal.
        var o = Polygon.Clean(Outer);
        if (o.Count < 2) return Plane.WorldXY;
        int best = 0; double bl = -1;
        for (int i = 0; i < o.Count; i++) { double l = o[i].DistanceTo(o[(i + 1) % o.Count]); if (l > bl + 1e-9) { bl = l; best = i; } }
        var n = Normal;
        var x = o[(best + 1) % o.Count] - o[best];
        return new Plane(o[best], x, Vector3d.CrossProduct(n, x));
      }
    }
    Interval Extent(bool u)
    {
      var f = Frame;
      double lo = double.MaxValue, hi = double.MinValue;
      foreach (var p in Outer) { var q = f.ToLocal(p); double c = u ? q.X : q.Y; lo = Math.Min(lo, c); hi = Math.Max(hi, c); }
      return Outer.Count == 0 ? new Interval(0, 1) : new Interval(lo, hi);
    }
    internal override Interval SU => Extent(true);
    internal override Interval SV => Extent(false);
    internal override Brep MakeBrep() => DuplicateFace(false);
    internal override IEnumerable<Point3d> AllPoints() => Outer;
    internal override void ApplyTransform(Transform xform)
    {
      for (int i = 0; i < Outer.Count; i++) Outer[i] = xform.Apply(Outer[i]);
      foreach (var l in Inner) for (int i = 0; i < l.Count; i++) l[i] = xform.Apply(l[i]);
    }
    internal override GeometryBase Copy() => DuplicateFace(false);
    internal override bool CheckValid() => Outer.Count >= 3 && Area(out _) > 0;

    internal double Area(out Point3d centroid)
    {
      var n = Normal;
      var pl = new Plane(Outer.Count > 0 ? Outer[0] : Point3d.Origin, n);
      return Polygon.AreaCentroid(pl, Outer, Inner, out centroid);
    }

    /// <summary>
    /// This stub ignores duplicateMeshes, since its faces have no render or analysis meshes to
    /// copy.
    /// </summary>
    public Brep DuplicateFace(bool duplicateMeshes)
    {
      // The face keeps its edges (and so its vertices) as they were in the Brep.
      var b = new Brep();
      b.F.Add(CopyTo(b));
      return b;
    }

    /// <summary>
    /// This stub uses only the straight vector from the path's start to its end. It ignores the
    /// path's shape, unlike RhinoCommon, which extrudes along the path curve.
    /// </summary>
    public Brep CreateExtrusion(Curve pathCurve, bool cap)
    {
      if (pathCurve == null || pathCurve.P.Count < 2) return null;
      var d = pathCurve.PointAtEnd - pathCurve.PointAtStart;
      if (d.Length <= 0) return null;
      return Brep.ExtrudeLoops(Outer, Inner, d, cap);
    }

    internal Point3d ClosestPoint(Point3d p)
    {
      var q = FacePlane.ClosestPoint(p);
      if (Contains(q, 0) >= 0) return q;
      Point3d best = Outer[0]; double bd = double.MaxValue;
      foreach (var l in Loops)
        for (int i = 0; i < l.Count; i++)
        {
          var c = Polygon.ClosestOnSegment(l[i], l[(i + 1) % l.Count], p);
          double dd = c.DistanceTo(p);
          if (dd < bd) { bd = dd; best = c; }
        }
      return best;
    }
    // 1 inside, 0 on the boundary (within tol), -1 outside; q is taken in the face plane.
    internal int Contains(Point3d q, double tol)
    {
      var pl = FacePlane;
      var lq = Polygon.Flat(pl, q);
      foreach (var l in Loops)
      {
        var ll = Polygon.Flat(pl, l);
        for (int i = 0; i < ll.Count; i++) if (Polygon.DistanceToSegment(ll[i], ll[(i + 1) % ll.Count], lq) <= tol) return 0;
      }
      if (!Polygon.Inside2d(Polygon.Flat(pl, Outer), lq)) return -1;
      foreach (var h in Inner)
        if (Polygon.Inside2d(Polygon.Flat(pl, h), lq)) return -1;
      return 1;
    }
  }

  public partial class BrepVertex
  {
    internal BrepVertex(Point3d location) : base(location) { }
  }

  public partial class Extrusion
  {
    List<Point3d> _profile; Vector3d _dir; bool _cap;
    Extrusion() { }
    public static Extrusion Create(Curve planarCurve, double height, bool cap)
    {
      if (planarCurve == null || height == 0 || !planarCurve.TryGetPlane(out var plane)) return null;
      var e = new Extrusion { _profile = new List<Point3d>(planarCurve.P), _dir = plane.ZAxis * height, _cap = cap && planarCurve.Closed };
      return e;
    }
    internal override Plane Frame { get { var c = new PolylineCurve(_profile); c.TryGetPlane(out var pl); return pl; } }
    internal override Brep MakeBrep()
    {
      if (_profile.Count >= 4 && _profile[0].DistanceTo(_profile[_profile.Count - 1]) <= 1e-9)
        return Brep.ExtrudeLoops(Polygon.OpenLoop(_profile), new List<List<Point3d>>(), _dir, _cap);
      var s = CreateExtrusion(new PolylineCurve(_profile), _dir);
      return s?.MakeBrep();
    }
    internal override IEnumerable<Point3d> AllPoints() => _profile.Concat(_profile.Select(p => p + _dir));
    internal override void ApplyTransform(Transform xform)
    {
      var tip = xform.Apply(_profile[0] + _dir);
      for (int i = 0; i < _profile.Count; i++) _profile[i] = xform.Apply(_profile[i]);
      _dir = tip - _profile[0];
    }
    internal override GeometryBase Copy() { var e = (Extrusion)MemberwiseClone(); e._profile = new List<Point3d>(_profile); return e; }
  }

  public partial class Brep
  {
    internal const double TopoTol = 1e-6;
    internal List<BrepFace> F = new List<BrepFace>();
    public Brep() { }

    internal BrepFace AddFace(List<Point3d> outer, IEnumerable<List<Point3d>> inners)
    {
      var o = Polygon.Clean(outer);
      if (o.Count < 3) return null;
      var n = Polygon.Newell(o);
      var ins = new List<List<Point3d>>();
      if (inners != null)
        foreach (var h in inners)
        {
          var c = Polygon.Clean(h);
          if (c.Count < 3) continue;
          if (Polygon.Newell(c) * n > 0) c.Reverse();
          ins.Add(c);
        }
      var f = new BrepFace(this, F.Count, o, ins);
      F.Add(f);
      return f;
    }
    internal void Renumber() { for (int i = 0; i < F.Count; i++) { F[i].Index = i; F[i].Owner = this; } }

    internal override IEnumerable<Point3d> AllPoints() => F.SelectMany(f => f.Outer);
    internal override void ApplyTransform(Transform xform)
    {
      foreach (var f in F) f.ApplyTransform(xform);
      if (xform.Determinant3 < 0) foreach (var f in F) f.Reverse();
    }
    internal override GeometryBase Copy()
    {
      var b = new Brep();
      foreach (var f in F) b.F.Add(f.CopyTo(b));
      return b;
    }
    internal override bool CheckValid() => F.Count > 0 && F.All(f => f.IsValid);
    public Brep DuplicateBrep() => (Brep)Copy();

    public BrepFaceList Faces => new BrepFaceList(this);
    public BrepSurfaceList Surfaces => new BrepSurfaceList(this);
    public BrepVertexList Vertices => new BrepVertexList(this);
    public bool IsSolid { get { if (F.Count == 0) return false; var t = Topo.Build(this, TopoTol); return t.Edges.Count > 0 && t.Edges.Values.All(u => u.Count == 2); } }
    public bool IsValidWithLog(out string log)
    {
      var bad = F.Where(f => !f.IsValid).Select(f => f.Index).ToList();
      log = F.Count == 0 ? "Brep has no faces." : bad.Count > 0 ? "Degenerate faces: " + string.Join(",", bad) : "";
      return IsValid;
    }
    public double GetArea() => F.Sum(f => f.Area(out _));

    // ---- edges
    public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
    public Curve[] DuplicateEdgeCurves(bool nakedOnly)
    {
      var t = Topo.Build(this, TopoTol);
      var r = new List<Curve>();
      foreach (var kv in t.Edges)
      {
        if (nakedOnly && kv.Value.Count != 1) continue;
        var h = t.Half[kv.Value[0]];
        r.Add(new LineCurve(t.V[h.A], t.V[h.B]));
      }
      return r.ToArray();
    }
    public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
    {
      var t = Topo.Build(this, TopoTol);
      var r = new List<Curve>();
      foreach (var kv in t.Edges)
      {
        if (kv.Value.Count != 1) continue;
        var h = t.Half[kv.Value[0]];
        if (h.Loop == 0 ? outer : inner) r.Add(new LineCurve(t.V[h.A], t.V[h.B]));
      }
      return r.ToArray();
    }

    // ---- closest point, inside test
    public Point3d ClosestPoint(Point3d testPoint)
    {
      ClosestPoint(testPoint, out var cp, out _, out _, out _, 0, out _);
      return cp;
    }
    /// <summary>
    /// This stub always leaves ci empty and does not set s and t to RhinoCommon surface parameters.
    /// They are the point's position in the face frame, scaled to 0 to 1 across the face's extents.
    /// </summary>
    public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
    {
      ci = new ComponentIndex(); s = t = 0; normal = Vector3d.Zero; closestPoint = Point3d.Unset;
      double best = double.MaxValue; BrepFace bf = null;
      foreach (var f in F)
      {
        if (f.Outer.Count < 3) continue;
        var c = f.ClosestPoint(testPoint);
        double d = c.DistanceTo(testPoint);
        if (d < best) { best = d; closestPoint = c; bf = f; }
      }
      if (bf == null) return false;
      normal = bf.Normal;
      var fr = bf.Frame; var lq = fr.ToLocal(closestPoint); var su = bf.SU; var sv = bf.SV;
      s = su.Length > 0 ? (lq.X - su.T0) / su.Length : 0; t = sv.Length > 0 ? (lq.Y - sv.T0) / sv.Length : 0;
      return maximumDistance <= 0 || best <= maximumDistance;
    }
    public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
    {
      if (!IsSolid) return false;
      if (ClosestPoint(point).DistanceTo(point) <= Math.Max(tolerance, 1e-9)) return !strictlyIn;
      return Winding(point);
    }
    internal bool Winding(Point3d point)
    {
      // Ray parity along a direction unlikely to graze edges.
      var dir = new Vector3d(0.5773502691896258, 0.5773872691896258, 0.5773112691896258);
      int count = 0;
      foreach (var f in F)
      {
        var n = f.Normal; double den = n * dir;
        if (Math.Abs(den) < 1e-12) continue;
        double tt = ((f.Outer[0] - point) * n) / den;
        if (tt <= 0) continue;
        if (f.Contains(point + dir * tt, 0) >= 0) count++;
      }
      return count % 2 == 1;
    }
    internal double Volume()
    {
      double v = 0;
      foreach (var f in F) { double a = f.Area(out var c); v += a * (new Vector3d(c) * f.Normal); }
      return v / 3;
    }

    // ---- orientation and merging
    internal void Orient()
    {
      if (F.Count == 0) return;
      var t = Topo.Build(this, TopoTol);
      var faceHalf = new List<int>[F.Count];
      for (int i = 0; i < F.Count; i++) faceHalf[i] = new List<int>();
      for (int h = 0; h < t.Half.Count; h++) faceHalf[t.Half[h].Face].Add(h);
      var flip = new int[F.Count]; // 0 unvisited, 1 keep, -1 flip
      for (int seed = 0; seed < F.Count; seed++)
      {
        if (flip[seed] != 0) continue;
        flip[seed] = 1;
        var q = new Queue<int>(); q.Enqueue(seed);
        while (q.Count > 0)
        {
          int f = q.Dequeue();
          foreach (var h in faceHalf[f])
          {
            var he = t.Half[h];
            var uses = t.Edges[Topo.Key(he.A, he.B)];
            if (uses.Count != 2) continue;
            foreach (var o in uses)
            {
              if (o == h) continue;
              var ho = t.Half[o];
              if (ho.Face == f || flip[ho.Face] != 0) continue;
              bool same = ho.A == he.A; // same direction means inconsistent orientation
              flip[ho.Face] = same ? -flip[f] : flip[f];
              q.Enqueue(ho.Face);
            }
          }
        }
      }
      for (int i = 0; i < F.Count; i++) if (flip[i] < 0) F[i].Reverse();
      if (t.Edges.Values.All(u => u.Count == 2) && Volume() < 0) foreach (var f in F) f.Reverse();
    }

    public bool MergeCoplanarFaces(double tolerance)
    {
      if (F.Count < 2) return false;
      var t = Topo.Build(this, TopoTol);
      int n = F.Count;
      var parent = Enumerable.Range(0, n).ToArray();
      int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
      bool any = false;
      foreach (var uses in t.Edges.Values)
      {
        if (uses.Count != 2) continue;
        int a = t.Half[uses[0]].Face, b = t.Half[uses[1]].Face;
        if (a == b) continue;
        var na = F[a].Normal; var nb = F[b].Normal;
        if (na * nb < 1 - 1e-6) continue;
        var pa = new Plane(F[a].Outer[0], na);
        if (!F[b].Outer.All(p => Math.Abs(pa.DistanceTo(p)) <= tolerance)) continue;
        int ra = Find(a), rb = Find(b);
        if (ra != rb) { parent[ra] = rb; any = true; }
      }
      if (!any) return false;
      var groups = Enumerable.Range(0, n).GroupBy(Find).ToList();
      var nf = new List<BrepFace>();
      var holder = new Brep();
      foreach (var g in groups)
      {
        var members = g.ToList();
        if (members.Count == 1) { nf.Add(F[members[0]]); continue; }
        var set = new HashSet<int>(members);
        // Half-edges of the group, less those that pair up inside it, chained into loops.
        var hs = Enumerable.Range(0, t.Half.Count).Where(h => set.Contains(t.Half[h].Face)).ToList();
        var keep = hs.Where(h => { var he = t.Half[h]; return !t.Edges[Topo.Key(he.A, he.B)].Any(o => o != h && set.Contains(t.Half[o].Face) && t.Half[o].A == he.B); }).ToList();
        var loops = Topo.Chain(keep.Select(h => (t.Half[h].A, t.Half[h].B)).ToList());
        var normal = F[members[0]].Normal;
        var pts = loops.Select(l => l.Select(i => t.V[i]).ToList()).ToList();
        var outers = pts.Where(l => Polygon.Newell(l) * normal > 0).ToList();
        var holes = pts.Where(l => Polygon.Newell(l) * normal <= 0).ToList();
        var plane = new Plane(F[members[0]].Outer[0], normal);
        var flatOuters = outers.Select(o => Polygon.Flat(plane, o)).ToList();
        var owner = new Dictionary<List<Point3d>, List<List<Point3d>>>();
        foreach (var o in outers) owner[o] = new List<List<Point3d>>();
        foreach (var h in holes)
        {
          // A hole belongs to the smallest outer loop around it.
          var hp = Polygon.Flat(plane, h);
          var probe = Polygon.Average(hp);
          int best = -1; double bestArea = double.MaxValue;
          for (int k = 0; k < outers.Count; k++)
          {
            if (!Polygon.Inside2d(flatOuters[k], probe) && !Polygon.Inside2d(flatOuters[k], hp[0])) continue;
            double a = Math.Abs(Polygon.SignedArea2d(flatOuters[k]));
            if (a < bestArea) { bestArea = a; best = k; }
          }
          if (best >= 0) owner[outers[best]].Add(h);
        }
        foreach (var o in outers)
        {
          var f = holder.AddFace(o, owner[o]);
          if (f != null) nf.Add(f);
        }
      }
      F = nf;
      Renumber();
      SplitLoopsAtVertices();
      return true;
    }

    // Puts into every loop the vertices of other faces that lie on its edges, so each loop runs over its B-rep edges.
    internal void SplitLoopsAtVertices()
    {
      var t = Topo.Build(this, TopoTol);
      var byLoop = new Dictionary<(int, int), List<Point3d>>();
      foreach (var h in t.Half)
      {
        if (!byLoop.TryGetValue((h.Face, h.Loop), out var l)) byLoop[(h.Face, h.Loop)] = l = new List<Point3d>();
        l.Add(t.V[h.A]);
      }
      foreach (var f in F)
      {
        if (byLoop.TryGetValue((f.Index, 0), out var o) && o.Count >= 3) f.Outer = o;
        for (int i = 0; i < f.Inner.Count; i++) if (byLoop.TryGetValue((f.Index, i + 1), out var h) && h.Count >= 3) f.Inner[i] = h;
      }
    }

    // ---- builders
    internal static Brep ExtrudeLoops(List<Point3d> outer, List<List<Point3d>> inners, Vector3d d, bool cap)
    {
      var b = new Brep();
      foreach (var l in new[] { outer }.Concat(inners))
        for (int i = 0; i < l.Count; i++)
        {
          var p = l[i]; var q = l[(i + 1) % l.Count];
          b.AddFace(new List<Point3d> { p, q, q + d, p + d }, null);
        }
      if (cap)
      {
        b.AddFace(new List<Point3d>(outer), inners.Select(l => new List<Point3d>(l)));
        b.AddFace(outer.Select(p => p + d).ToList(), inners.Select(l => l.Select(p => p + d).ToList()));
      }
      b.Orient();
      return b;
    }

    public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
    public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
    {
      var loops = new List<(List<Point3d> pts, Plane plane)>();
      foreach (var c in inputLoops)
      {
        if (c == null || !c.Closed) continue;
        if (!c.TryGetPlane(out var pl, Math.Max(tolerance, 1e-9))) continue;
        var o = Polygon.Clean(Polygon.OpenLoop(c.P));
        if (o.Count >= 3) loops.Add((o, pl));
      }
      var result = new List<Brep>();
      var used = new bool[loops.Count];
      int Depth(int i) => loops.Where((l, j) => j != i && Coplanar(l.plane, loops[i].pts, tolerance) && InsideLoop(l.pts, l.plane, loops[i].pts)).Count();
      var depth = Enumerable.Range(0, loops.Count).Select(Depth).ToList();
      for (int i = 0; i < loops.Count; i++)
      {
        if (depth[i] % 2 != 0) continue;
        var holes = new List<List<Point3d>>();
        for (int j = 0; j < loops.Count; j++)
          if (j != i && depth[j] == depth[i] + 1 && Coplanar(loops[i].plane, loops[j].pts, tolerance) && InsideLoop(loops[i].pts, loops[i].plane, loops[j].pts))
            holes.Add(loops[j].pts);
        var b = new Brep();
        if (b.AddFace(loops[i].pts, holes) != null) result.Add(b);
      }
      return result.Count > 0 ? result.ToArray() : null;
    }
    static bool Coplanar(Plane pl, List<Point3d> pts, double tol) => pts.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tol, 1e-9));
    static bool InsideLoop(List<Point3d> outer, Plane pl, List<Point3d> inner)
    {
      var lo = Polygon.Flat(pl, outer);
      int inside = 0, outside = 0;
      foreach (var p in inner)
      {
        var q = Polygon.Flat(pl, p);
        bool on = false;
        for (int i = 0; i < lo.Count && !on; i++) on = Polygon.DistanceToSegment(lo[i], lo[(i + 1) % lo.Count], q) <= 1e-9;
        if (on) continue;
        if (Polygon.Inside2d(lo, q)) inside++; else outside++;
      }
      return inside > 0 && outside == 0;
    }

    public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
    {
      var all = new Brep();
      foreach (var b in brepsToJoin)
      {
        if (b == null) continue;
        foreach (var f in b.F) all.F.Add(f.CopyTo(all));
      }
      if (all.F.Count == 0) return null;
      // Weld the vertices within tolerance, then split into connected pieces.
      var t = Topo.Build(all, Math.Max(tolerance, TopoTol));
      foreach (var f in all.F)
      {
        for (int i = 0; i < f.Outer.Count; i++) f.Outer[i] = t.V[t.Id(f.Outer[i])];
        foreach (var l in f.Inner) for (int i = 0; i < l.Count; i++) l[i] = t.V[t.Id(l[i])];
      }
      t = Topo.Build(all, TopoTol);
      int n = all.F.Count;
      var parent = Enumerable.Range(0, n).ToArray();
      int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
      foreach (var uses in t.Edges.Values)
        for (int k = 1; k < uses.Count; k++) { int a = Find(t.Half[uses[0]].Face), c = Find(t.Half[uses[k]].Face); if (a != c) parent[a] = c; }
      var res = new List<Brep>();
      foreach (var g in Enumerable.Range(0, n).GroupBy(Find))
      {
        var b = new Brep();
        foreach (var i in g) { var f = all.F[i]; f.Owner = b; f.Index = b.F.Count; b.F.Add(f); }
        b.Orient();
        b.SplitLoopsAtVertices();
        res.Add(b);
      }
      return res.ToArray();
    }
    public static Brep MergeBreps(IEnumerable<Brep> brepsToMerge, double tolerance)
    {
      var b = new Brep();
      foreach (var x in brepsToMerge) if (x != null) foreach (var f in x.F) b.F.Add(f.CopyTo(b));
      return b.F.Count > 0 ? b : null;
    }
  }

  // Vertices welded within a tolerance, half-edges split at vertices lying on them, edges keyed by vertex pair.
  internal class Topo
  {
    internal struct HalfEdge { public int Face, Loop, A, B; }
    internal readonly List<Point3d> V = new List<Point3d>();
    internal readonly List<HalfEdge> Half = new List<HalfEdge>();
    internal readonly Dictionary<(int, int), List<int>> Edges = new Dictionary<(int, int), List<int>>();
    readonly double _tol;
    readonly Dictionary<(long, long, long), List<int>> _grid = new Dictionary<(long, long, long), List<int>>();
    Topo(double tol) { _tol = tol; }
    internal static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
    (long, long, long) Cell(Point3d p) => ((long)Math.Floor(p.X / (_tol * 4)), (long)Math.Floor(p.Y / (_tol * 4)), (long)Math.Floor(p.Z / (_tol * 4)));
    internal int Id(Point3d p)
    {
      var c = Cell(p);
      for (long i = -1; i <= 1; i++) for (long j = -1; j <= 1; j++) for (long k = -1; k <= 1; k++)
            if (_grid.TryGetValue((c.Item1 + i, c.Item2 + j, c.Item3 + k), out var l))
              foreach (var id in l) if (V[id].DistanceTo(p) <= _tol) return id;
      V.Add(p);
      if (!_grid.TryGetValue(c, out var list)) _grid[c] = list = new List<int>();
      list.Add(V.Count - 1);
      return V.Count - 1;
    }
    internal static Topo Build(Brep b, double tol)
    {
      var t = new Topo(tol);
      var loops = new List<(int face, int loop, List<int> ids)>();
      foreach (var f in b.F)
      {
        int li = 0;
        foreach (var l in f.Loops)
        {
          var ids = new List<int>();
          foreach (var p in l) { int id = t.Id(p); if (ids.Count == 0 || ids[ids.Count - 1] != id) ids.Add(id); }
          while (ids.Count > 1 && ids[0] == ids[ids.Count - 1]) ids.RemoveAt(ids.Count - 1);
          loops.Add((f.Index, li++, ids));
        }
      }
      int nv = t.V.Count;
      foreach (var (face, loop, ids) in loops)
      {
        if (ids.Count < 2) continue;
        for (int i = 0; i < ids.Count; i++)
        {
          int a = ids[i], c = ids[(i + 1) % ids.Count];
          if (a == c) continue;
          var pa = t.V[a]; var pc = t.V[c];
          var between = new List<(double, int)>();
          var bb = BoundingBox.Of(new[] { pa, pc });
          for (int v = 0; v < nv; v++)
          {
            if (v == a || v == c) continue;
            var p = t.V[v];
            if (p.X < bb.Min.X - tol || p.X > bb.Max.X + tol || p.Y < bb.Min.Y - tol || p.Y > bb.Max.Y + tol || p.Z < bb.Min.Z - tol || p.Z > bb.Max.Z + tol) continue;
            double s = Polygon.SegmentParam(pa, pc, p);
            if (s <= 0 || s >= 1) continue;
            if ((pa + (pc - pa) * s).DistanceTo(p) <= tol) between.Add((s, v));
          }
          int prev = a;
          foreach (var (_, v) in between.OrderBy(x => x.Item1)) { t.AddHalf(face, loop, prev, v); prev = v; }
          t.AddHalf(face, loop, prev, c);
        }
      }
      return t;
    }
    void AddHalf(int face, int loop, int a, int b)
    {
      if (a == b) return;
      Half.Add(new HalfEdge { Face = face, Loop = loop, A = a, B = b });
      var k = Key(a, b);
      if (!Edges.TryGetValue(k, out var l)) Edges[k] = l = new List<int>();
      l.Add(Half.Count - 1);
    }
    // Chains directed vertex pairs into closed loops of vertex ids.
    internal static List<List<int>> Chain(List<(int A, int B)> segs)
    {
      var res = new List<List<int>>();
      var used = new bool[segs.Count];
      var byStart = new Dictionary<int, List<int>>();
      for (int i = 0; i < segs.Count; i++) { if (!byStart.TryGetValue(segs[i].A, out var l)) byStart[segs[i].A] = l = new List<int>(); l.Add(i); }
      for (int s = 0; s < segs.Count; s++)
      {
        if (used[s]) continue;
        var loop = new List<int>();
        int cur = s;
        while (cur >= 0 && !used[cur])
        {
          used[cur] = true;
          loop.Add(segs[cur].A);
          int next = -1;
          if (byStart.TryGetValue(segs[cur].B, out var cands)) foreach (var c in cands) if (!used[c]) { next = c; break; }
          cur = next;
        }
        if (loop.Count >= 3) res.Add(loop);
      }
      return res;
    }
  }
}

namespace Rhino.Geometry.Collections
{
  public partial class BrepFaceList : IEnumerable<BrepFace>
  {
    readonly Brep _b;
    internal BrepFaceList(Brep b) { _b = b; }
    public int Count => _b.F.Count;
    public BrepFace this[int index] => _b.F[index];
    public Brep ExtractFace(int faceIndex) => faceIndex >= 0 && faceIndex < _b.F.Count ? _b.F[faceIndex].DuplicateFace(false) : null;
    public IEnumerator<BrepFace> GetEnumerator() => _b.F.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class BrepSurfaceList
  {
    readonly Brep _b;
    internal BrepSurfaceList(Brep b) { _b = b; }
    public int Count => _b.F.Count;
    public Surface this[int index]
    {
      get
      {
        var f = _b.F[index]; var fr = f.Frame; var u = f.SU; var v = f.SV;
        var rect = new Brep();
        rect.AddFace(new List<Point3d> { fr.PointAt(u.T0, v.T0), fr.PointAt(u.T1, v.T0), fr.PointAt(u.T1, v.T1), fr.PointAt(u.T0, v.T1) }, null);
        return new Surface(fr, u, v, rect);
      }
    }
  }

  public partial class BrepVertexList : IEnumerable<BrepVertex>
  {
    readonly Brep _b;
    internal BrepVertexList(Brep b) { _b = b; }
    /// <summary>
    /// This stub rebuilds the welded topology on each enumeration and makes new BrepVertex objects
    /// each time. Vertices are not kept as stable members of the Brep, as they are in RhinoCommon.
    /// </summary>
    public IEnumerator<BrepVertex> GetEnumerator() => Topo.Build(_b, Brep.TopoTol).V.Select(p => new BrepVertex(p)).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
