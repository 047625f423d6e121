// Stand-in for the host's API (RhinoCommon): meshes (vertices and triangles) made by triangulating planar Brep faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  // Faces here are planar, so only MaximumEdgeLength changes a mesh; the other settings are taken and not used.
  public partial class MeshingParameters
  {
    internal MeshingParameters() { }
    public MeshingParameters(double density, double minimumEdgeLength) { }
    public static MeshingParameters Default => new MeshingParameters();
    public double MaximumEdgeLength { internal get; set; }
    public double GridAspectRatio { set { } }
    public double GridAngle { set { } }
    public bool RefineGrid { set { } }
    public bool SimplePlanes { set { } }
    public bool JaggedSeams { set { } }
  }

  public partial class Mesh
  {
    // Vertices and triangles; internal so the rest of the stand-in (export, display) can read them.
    internal List<Point3d> V = new List<Point3d>();
    internal List<int[]> T = new List<int[]>();
    public Mesh() { }
    internal override IEnumerable<Point3d> AllPoints() => V;
    internal override void ApplyTransform(Transform xform)
    {
      for (int i = 0; i < V.Count; i++) V[i] = xform.Apply(V[i]);
      if (xform.Determinant3 < 0) foreach (var t in T) Array.Reverse(t);
    }
    internal override GeometryBase Copy() => new Mesh { V = new List<Point3d>(V), T = T.Select(t => (int[])t.Clone()).ToList() };
    internal override bool CheckValid() => V.Count > 0 && T.Count > 0;

    public void Append(Mesh other)
    {
      if (other == null) return;
      int o = V.Count;
      V.AddRange(other.V);
      T.AddRange(other.T.Select(t => t.Select(i => i + o).ToArray()));
    }

    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
      if (brep == null || brep.F.Count == 0) return null;
      var res = new List<Mesh>();
      foreach (var f in brep.F)
      {
        var m = new Mesh();
        var loops = f.Loops.ToList();
        foreach (var l in loops) m.V.AddRange(l);
        foreach (var tri in Triangulate(f.FacePlane, loops)) m.T.Add(tri);
        if (meshingParameters != null && meshingParameters.MaximumEdgeLength > 0) m.Refine(meshingParameters.MaximumEdgeLength);
        res.Add(m);
      }
      return res.ToArray();
    }

    void Refine(double maxEdge)
    {
      // Splits triangles at the midpoints of edges longer than maxEdge (shared midpoints are reused).
      for (int pass = 0; pass < 12; pass++)
      {
        var mids = new Dictionary<(int, int), int>();
        int Mid(int a, int b)
        {
          var k = a < b ? (a, b) : (b, a);
          if (!mids.TryGetValue(k, out var m)) { V.Add(V[a] + (V[b] - V[a]) * 0.5); mids[k] = m = V.Count - 1; }
          return m;
        }
        bool Long(int a, int b) => V[a].DistanceTo(V[b]) > maxEdge;
        if (!T.Any(t => Long(t[0], t[1]) || Long(t[1], t[2]) || Long(t[2], t[0]))) return;
        var marked = new HashSet<(int, int)>();
        foreach (var t in T) for (int i = 0; i < 3; i++) { int a = t[i], b = t[(i + 1) % 3]; if (Long(a, b)) marked.Add(a < b ? (a, b) : (b, a)); }
        var nt = new List<int[]>();
        foreach (var t in T)
        {
          var m = new int[3]; int cnt = 0;
          for (int i = 0; i < 3; i++) { int a = t[i], b = t[(i + 1) % 3]; m[i] = marked.Contains(a < b ? (a, b) : (b, a)) ? Mid(a, b) : -1; if (m[i] >= 0) cnt++; }
          if (cnt == 0) { nt.Add(t); continue; }
          if (cnt == 3) { nt.Add(new[] { t[0], m[0], m[2] }); nt.Add(new[] { m[0], t[1], m[1] }); nt.Add(new[] { m[2], m[1], t[2] }); nt.Add(new[] { m[0], m[1], m[2] }); continue; }
          // Fan from the split points so no T-junction is left.
          var poly = new List<int>();
          for (int i = 0; i < 3; i++) { poly.Add(t[i]); if (m[i] >= 0) poly.Add(m[i]); }
          int start = poly.IndexOf(m.First(x => x >= 0));
          for (int k = 1; k + 1 < poly.Count; k++) nt.Add(new[] { poly[start], poly[(start + k) % poly.Count], poly[(start + k + 1) % poly.Count] });
        }
        T = nt;
      }
    }

    public Mesh Offset(double distance)
    {
      var n = new Vector3d[V.Count];
      foreach (var t in T)
      {
        var fn = Vector3d.CrossProduct(V[t[1]] - V[t[0]], V[t[2]] - V[t[0]]);
        fn.Unitize();
        foreach (var i in t) n[i] = n[i] + fn;
      }
      // Coincident vertices move together.
      var byPos = new Dictionary<Point3d, Vector3d>();
      for (int i = 0; i < V.Count; i++) byPos[V[i]] = (byPos.TryGetValue(V[i], out var s) ? s : Vector3d.Zero) + n[i];
      var m = new Mesh { T = T.Select(t => (int[])t.Clone()).ToList() };
      foreach (var p in V) { var d = byPos[p]; d.Unitize(); m.V.Add(p + d * distance); }
      return m;
    }

    public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
    {
      if (!IsClosed()) return false;
      var dir = new Vector3d(0.5773502691896258, 0.5773872691896258, 0.5773112691896258);
      int count = 0;
      foreach (var t in T)
      {
        Point3d a = V[t[0]], b = V[t[1]], c = V[t[2]];
        var n = Vector3d.CrossProduct(b - a, c - a);
        if (n.Length <= 0) continue;
        var q = point - ((point - a) * n / n.Length) * (n / n.Length);
        if (q.DistanceTo(point) <= tolerance && InTriangle(a, b, c, q)) return !strictlyIn;
        double den = n * dir;
        if (Math.Abs(den) < 1e-15) continue;
        double s = ((a - point) * n) / den;
        if (s > 0 && InTriangle(a, b, c, point + dir * s)) count++;
      }
      return count % 2 == 1;
    }
    static bool InTriangle(Point3d a, Point3d b, Point3d c, Point3d p)
    {
      var n = Vector3d.CrossProduct(b - a, c - a);
      return Vector3d.CrossProduct(b - a, p - a) * n >= 0 && Vector3d.CrossProduct(c - b, p - b) * n >= 0 && Vector3d.CrossProduct(a - c, p - c) * n >= 0;
    }
    bool IsClosed()
    {
      if (T.Count == 0) return false;
      var ids = new Dictionary<Point3d, int>();
      int Id(Point3d p) { if (!ids.TryGetValue(p, out var i)) ids[p] = i = ids.Count; return i; }
      var edges = new Dictionary<(int, int), int>();
      foreach (var t in T)
        for (int i = 0; i < 3; i++)
        {
          int a = Id(V[t[i]]), b = Id(V[t[(i + 1) % 3]]);
          var k = a < b ? (a, b) : (b, a);
          edges[k] = (edges.TryGetValue(k, out var c) ? c : 0) + 1;
        }
      return edges.Values.All(c => c == 2);
    }

    // Ear-clipping of a planar polygon with holes; indices run over the loops' points in order.
    internal static List<int[]> Triangulate(Plane plane, List<List<Point3d>> loops)
    {
      var pts2 = new List<Point3d>();
      var loopIdx = new List<List<int>>();
      foreach (var l in loops)
      {
        var idx = new List<int>();
        foreach (var p in l) { var q = plane.ToLocal(p); pts2.Add(new Point3d(q.X, q.Y, 0)); idx.Add(pts2.Count - 1); }
        loopIdx.Add(idx);
      }
      var outer = loopIdx[0];
      if (Polygon.SignedArea2d(outer.Select(i => pts2[i]).ToList()) < 0) outer.Reverse();
      var holes = loopIdx.Skip(1).Where(h => h.Count >= 3).ToList();
      foreach (var h in holes) if (Polygon.SignedArea2d(h.Select(i => pts2[i]).ToList()) > 0) h.Reverse();
      // Bridge holes into the outer loop, rightmost hole first.
      var poly = new List<int>(outer);
      foreach (var h in holes.OrderByDescending(h => h.Max(i => pts2[i].X)))
      {
        int hm = h.OrderByDescending(i => pts2[i].X).First();
        var hp = pts2[hm];
        int best = -1; double bd = double.MaxValue;
        for (int k = 0; k < poly.Count; k++)
        {
          var c = pts2[poly[k]];
          if (c.X < hp.X - 1e-12) continue;
          double d = c.DistanceTo(hp);
          if (d >= bd) continue;
          bool blocked = false;
          for (int e = 0; e < poly.Count && !blocked; e++)
          {
            int a = poly[e], b = poly[(e + 1) % poly.Count];
            if (a == poly[k] || b == poly[k]) continue;
            blocked = SegmentsCross(hp, c, pts2[a], pts2[b]);
          }
          for (int e = 0; e < h.Count && !blocked; e++)
          {
            int a = h[e], b = h[(e + 1) % h.Count];
            if (a == hm || b == hm) continue;
            blocked = SegmentsCross(hp, c, pts2[a], pts2[b]);
          }
          if (!blocked) { bd = d; best = k; }
        }
        if (best < 0) best = Enumerable.Range(0, poly.Count).OrderBy(k => pts2[poly[k]].DistanceTo(hp)).First();
        int hs = h.IndexOf(hm);
        var ins = new List<int>();
        for (int k = 0; k <= h.Count; k++) ins.Add(h[(hs + k) % h.Count]);
        ins.Add(poly[best]);
        poly.InsertRange(best + 1, ins);
      }
      var tris = new List<int[]>();
      var rem = new List<int>(poly);
      int guard = 0;
      while (rem.Count > 3 && guard++ < 100000)
      {
        bool clipped = false;
        for (int i = 0; i < rem.Count; i++)
        {
          int a = rem[(i + rem.Count - 1) % rem.Count], b = rem[i], c = rem[(i + 1) % rem.Count];
          var pa = pts2[a]; var pb = pts2[b]; var pc = pts2[c];
          double cross = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
          if (cross <= 1e-14) continue;
          bool any = false;
          foreach (var o in rem)
          {
            if (o == a || o == b || o == c) continue;
            var p = pts2[o];
            if (p.DistanceTo(pa) < 1e-12 || p.DistanceTo(pb) < 1e-12 || p.DistanceTo(pc) < 1e-12) continue;
            if (InTri2(pa, pb, pc, p)) { any = true; break; }
          }
          if (any) continue;
          tris.Add(new[] { a, b, c });
          rem.RemoveAt(i);
          clipped = true;
          break;
        }
        if (!clipped)
        {
          // Degenerate remainder: drop a flat vertex.
          tris.Add(new[] { rem[rem.Count - 1], rem[0], rem[1] });
          rem.RemoveAt(0);
        }
      }
      if (rem.Count == 3) tris.Add(new[] { rem[0], rem[1], rem[2] });
      return tris.Where(t => Math.Abs((pts2[t[1]].X - pts2[t[0]].X) * (pts2[t[2]].Y - pts2[t[0]].Y) - (pts2[t[1]].Y - pts2[t[0]].Y) * (pts2[t[2]].X - pts2[t[0]].X)) > 1e-14).ToList();
    }
    static bool InTri2(Point3d a, Point3d b, Point3d c, Point3d p)
    {
      double d1 = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
      double d2 = (c.X - b.X) * (p.Y - b.Y) - (c.Y - b.Y) * (p.X - b.X);
      double d3 = (a.X - c.X) * (p.Y - c.Y) - (a.Y - c.Y) * (p.X - c.X);
      return d1 >= 0 && d2 >= 0 && d3 >= 0;
    }
    static bool SegmentsCross(Point3d p, Point3d q, Point3d a, Point3d b)
    {
      double O(Point3d u, Point3d v, Point3d w) => (v.X - u.X) * (w.Y - u.Y) - (v.Y - u.Y) * (w.X - u.X);
      double o1 = O(p, q, a), o2 = O(p, q, b), o3 = O(a, b, p), o4 = O(a, b, q);
      return o1 * o2 < 0 && o3 * o4 < 0;
    }
  }
}
