using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlvoZo.Tests
{
  /// <summary>emLabel, emCAM2D and emCAM3D as the host runs them, and the checks emCAM3D rests on.</summary>
  public class LabelAndCamTests
  {
    // 600x300x18 with a 100x100 hole; 400x200x18 with a 150x100 pocket 5.997 deep round a 50x40 island; a groove on the first; a planar surface.
    const string Parts = @"
      {'type':'prism','name':'boardA','points':[[0,0],[600,0],[600,300],[0,300]],'z0':0,'height':18,'holes':[[[100,100],[200,100],[200,200],[100,200]]]},
      {'type':'difference','name':'boardB','from':{'type':'box','min':[700,0,0],'max':[1100,200,18]},'minus':[{'type':'difference','from':{'type':'box','min':[800,50,12.003],'max':[950,150,30]},'minus':[{'type':'box','min':[850,80,0],'max':[900,120,40]}]}]},
      {'type':'curve','name':'groove','points':[[300,250,18],[550,250,18]]},
      {'type':'surface','name':'panel','points':[[0,400,0],[500,400,0],[500,700,0],[0,700,0]],'holes':[[[50,450,0],[150,450,0],[150,550,0],[50,550,0]]]}";
    const string Boards = "[" + Parts + "]";

    static string M(string model) => model.Replace('\'', '"');

    [Fact]
    public void LabelPutsNumberedDotsOnTheFaceOfEachPart()
    {
      string output = Host.Run(M(Boards), "emLabel", "boardA boardB", "emLabel", "");
      // boardA: the cut through the centre runs past the hole, so the dot sits mid-way along the longer piece (200..600).
      Assert.Contains("Text dot \"0\" | Default | (400,150,0)-(400,150,0)", output);
      // boardB: its bottom face is whole (the pocket opens on top), so the dot is at its centre.
      Assert.Contains("Text dot \"1\" | Default | (900,100,0)-(900,100,0)", output);
      Assert.Contains("emLabel: Cancel", output);
    }

    [Fact]
    public void Cam2DServesOutlineAndHoleWithTheChosenThickness()
    {
      var json = RunAndFetch(M(Boards), "\"y\":450.0", "emCAM2D", "panel", "3");
      var path = json["paths"].Single();
      Assert.Equal("0,400 0,700 500,400 500,700", Corners(path["ex_path"]));
      Assert.Equal("50,450 50,550 150,450 150,550", Corners(path["in_paths"].Single()));
      Assert.Equal(21, (int)json["thickness"]);
    }

    [Fact]
    public void Cam3DServesOutlinesHolePocketGrooveAndLabels()
    {
      string model = "[" + Parts + @",
        {'type':'textdot','text':'A1','at':[300,150,18]},
        {'type':'textdot','text':'7','at':[1000,100,0]} ]";
      var json = RunAndFetch(M(model), "boardB", "emCAM3D", "boardA boardB", "Yes", "groove", "3", "Yes", "all");
      Assert.Equal(18, (int)json["thickness"]);
      var a = json["paths"].Single(p => (string)p["name"] == "boardA");
      var b = json["paths"].Single(p => (string)p["name"] == "boardB");

      Assert.Equal("0,0 0,300 600,0 600,300", Corners(a["ex_path"]));
      Assert.Equal("100,100 100,200 200,100 200,200", Corners(a["in_paths"].Single()));
      Assert.Empty(a["pocket"]);
      Assert.Equal("700,0 700,200 1100,0 1100,200", Corners(b["ex_path"]));
      Assert.Empty(b["in_paths"]);
      Assert.Equal("800,50 800,150 950,50 950,150", Corners(b["pocket"].Single()["ex_pocket"]));
      Assert.Equal("850,80 850,120 900,80 900,120", Corners(b["pocket"].Single()["in_pocket"].Single()));
      Assert.Equal(new[] { 5.99 }, b["po_deepness"].Select(d => (double)d)); // sent truncated

      // boardA: the groove (depth 3), then "A1" in four strokes (depth 1) at the dot, 100 font units drawn 28.575 high.
      Assert.Equal(new[] { 3.0, 1, 1, 1, 1 }, a["single_deepness"].Select(d => (double)d));
      Assert.Equal("300,250 550,250", Corners(a["single_paths"][0]));
      var label = a["single_paths"].Skip(1).SelectMany(s => s).ToList();
      Assert.Equal(300, label.Min(p => (double)p["x"]), 3);
      Assert.Equal(337.648, label.Max(p => (double)p["x"]), 3);
      Assert.Equal(150, label.Min(p => (double)p["y"]), 3);
      Assert.Equal(178.575, label.Max(p => (double)p["y"]), 3);
      Assert.Single(b["single_paths"]);
      Assert.Equal(1000, b["single_paths"][0].Min(p => (double)p["x"]), 3);
    }

    [Fact]
    public void Cam3DStopsFloatingTooThickAndMixedThicknessParts()
    {
      string output = Host.Run(M(@"[
        {'type':'box','name':'lifted','min':[0,0,0.5],'max':[400,200,18.5]},
        {'type':'box','name':'tall','min':[500,0,0],'max':[600,100,301]},
        {'type':'box','name':'thin','min':[0,300,0],'max':[400,500,12]},
        {'type':'box','name':'thick','min':[500,300,0],'max':[900,500,18]} ]"),
        "emCAM3D", "lifted", "", "", "emCAM3D", "tall", "", "", "emCAM3D", "thin thick", "", "");
      Assert.Contains("Some parts are not on the work plane", output);
      Assert.Contains("A part is too thick", output);
      Assert.Contains("The parts have different thicknesses", output);
      Assert.Equal(3, output.Split(new[] { "emCAM3D: Cancel" }, StringSplitOptions.None).Length - 1);
      Assert.DoesNotContain("Emarfに送信中", output);
    }

    [Fact]
    public void Cam3DRejectsASidePocketButSendsARebateCutFromAbove()
    {
      string output = Host.Run(M(@"[
        {'type':'difference','name':'slot','from':{'type':'box','min':[0,0,0],'max':[400,200,18]},'minus':[{'type':'box','min':[100,-10,6],'max':[200,100,12]}]},
        {'type':'difference','name':'rebate','from':{'type':'box','min':[0,300,0],'max':[400,500,18]},'minus':[{'type':'box','min':[-10,290,10],'max':[50,510,30]}]} ]"),
        "emCAM3D", "slot", "", "", "emCAM3D", "rebate", "", "");
      Assert.Contains("A part has a side pocket that cannot be cut from above", output);
      Assert.Contains("emCAM3D: Cancel", output);
      Assert.Contains("チェックを実行中。。。サイドポケット [1/1]", output);
      Assert.Contains("emCAM3D: Success", output);
    }

    // The x,y points of a path, sorted, as "x,y x,y ...".
    static string Corners(JToken points) =>
      string.Join(" ", points.Select(p => ((double)p["x"], (double)p["y"])).OrderBy(p => p.Item1).ThenBy(p => p.Item2).Select(p => $"{p.Item1:0.###},{p.Item2:0.###}"));

    // Runs the lines, waits for the send, and returns the served JSON that holds marker (ports 8002..8010 are shared).
    static JObject RunAndFetch(string model, string marker, params string[] lines)
    {
      RunningHost.WaitForFreeCamPort();
      using (var host = new RunningHost(Host.NewHome(), model))
      {
        foreach (var line in lines) host.Send(line);
        host.WaitFor($"{lines[0]}: ");
        string json = RunningHost.Served(body => body.Contains(marker)).FirstOrDefault();
        string output = host.Finish();
        Assert.True(json != null, "nothing served:\n" + output);
        return JObject.Parse(json);
      }
    }
  }
}
