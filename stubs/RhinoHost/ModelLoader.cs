// Stand-in for the host (Rhino) that runs the plug-in: the model file it opens.
using System;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoHost
{
  // The model file is a JSON list; each item has a "type", an optional "name" and an optional "layer" (made if missing):
  //   {"type":"box","min":[x,y,z],"max":[x,y,z]}
  //   {"type":"prism","points":[[x,y],...],"z0":0,"height":18,"holes":[[[x,y],...],...]}   closed outline extruded up
  //   {"type":"extrusion","points":[[x,y],...],"z0":0,"height":18}                         closed outline as a lightweight extrusion
  //   {"type":"surface","points":[[x,y,z],...],"holes":[[[x,y,z],...],...]}                planar region
  //   {"type":"curve","points":[[x,y,z],...],"closed":false}                               polyline
  //   {"type":"point","at":[x,y,z]}   {"type":"textdot","text":"..","at":[x,y,z]}   {"type":"text","text":"..","at":[x,y,z]}
  //   {"type":"difference","from":{solid item},"minus":[{solid item},...]}                 solid boolean difference (pockets, notches)
  static class ModelFile
  {
    internal static bool Load(RhinoDoc doc, string path)
    {
      JArray items;
      try { items = JArray.Parse(File.ReadAllText(path)); }
      catch (Exception e) { Console.Error.WriteLine($"Model {path} could not be read: {e.Message}"); return false; }
      int count = 0;
      foreach (var (item, n) in items.OfType<JObject>().Select((o, i) => (o, i)))
      {
        GeometryBase g;
        try { g = Build(item); }
        catch (Exception e) { Console.WriteLine($"Model item {n}: {e.Message}"); continue; }
        var attributes = new ObjectAttributes { Name = (string)item["name"] ?? "" };
        string layer = (string)item["layer"];
        if (!string.IsNullOrEmpty(layer)) attributes.LayerIndex = doc.Layers.FindName(layer)?.Index ?? doc.Layers.Add(layer, Color.Black);
        if (doc.Objects.AddObject(g, attributes) != Guid.Empty) count++;
      }
      Console.WriteLine($"Model {path}: {count} object(s)");
      return true;
    }

    static double[] Numbers(JToken t) => t?.Select(v => (double)v).ToArray() ?? throw new InvalidDataException("coordinates missing");
    static List<double[]> Points(JToken t) => t?.Select(Numbers).ToList() ?? throw new InvalidDataException("points missing");

    // The outline "points" and the "holes" of an item.
    static IEnumerable<List<double[]>> Loops(JObject o) => new[] { Points(o["points"]) }.Concat(o["holes"]?.Select(Points) ?? Enumerable.Empty<List<double[]>>());

    static Point3d P(double[] c, double z = 0) => new Point3d(c[0], c[1], c.Length > 2 ? c[2] : z);

    static PolylineCurve Polyline(IEnumerable<double[]> points, bool closed, double z = 0)
    {
      var pts = points.Select(c => P(c, z)).ToList();
      if (closed && pts.Count > 0 && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]);
      return new PolylineCurve(pts);
    }

    static Brep Region(IEnumerable<PolylineCurve> loops)
    {
      var breps = Brep.CreatePlanarBreps(loops.ToList(), 0.001);
      if (breps == null || breps.Length != 1) throw new InvalidDataException("not one planar region");
      return breps[0];
    }

    static Brep Prism(IEnumerable<PolylineCurve> loops, double z0, double height) =>
      Region(loops).Faces[0].CreateExtrusion(new LineCurve(new Point3d(0, 0, z0), new Point3d(0, 0, z0 + height)), true)
      ?? throw new InvalidDataException("extrusion failed");

    static GeometryBase Build(JObject o)
    {
      string type = (string)o["type"];
      switch (type)
      {
        case "box":
          double[] a = Numbers(o["min"]), b = Numbers(o["max"]);
          var rect = new[] { new[] { a[0], a[1] }, new[] { b[0], a[1] }, new[] { b[0], b[1] }, new[] { a[0], b[1] } };
          return Prism(new[] { Polyline(rect, true, a[2]) }, a[2], b[2] - a[2]);
        case "prism":
          double z0 = (double?)o["z0"] ?? 0;
          return Prism(Loops(o).Select(l => Polyline(l, true, z0)), z0, (double?)o["height"] ?? throw new InvalidDataException("height missing"));
        case "extrusion":
          return Extrusion.Create(Polyline(Points(o["points"]), true, (double?)o["z0"] ?? 0), (double?)o["height"] ?? throw new InvalidDataException("height missing"), true)
            ?? throw new InvalidDataException("extrusion failed");
        case "surface":
          return Region(Loops(o).Select(l => Polyline(l, true)));
        case "curve": return Polyline(Points(o["points"]), (bool?)o["closed"] ?? false);
        case "point": return new Point(P(Numbers(o["at"])));
        case "textdot": return new TextDot((string)o["text"] ?? "", P(Numbers(o["at"])));
        case "text": return new TextEntity(new Plane(P(Numbers(o["at"])), Vector3d.ZAxis), (string)o["text"] ?? "");
        case "difference":
          var cutters = (o["minus"] ?? throw new InvalidDataException("minus missing")).OfType<JObject>().Select(m => Build(m) as Brep).ToList();
          var diff = Brep.CreateBooleanDifference(new[] { Build((JObject)o["from"] ?? throw new InvalidDataException("from missing")) as Brep }, cutters, 0.001);
          if (diff == null || diff.Length != 1) throw new InvalidDataException("difference is not one solid");
          return diff[0];
        default: throw new InvalidDataException($"unknown type \"{type}\"");
      }
    }
  }
}
