using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AlvoZo.Joint;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace AlvoZo.Tests
{
  public class AigakiTests
  {
    // Two 18 mm boards, 300 long and 100 high, standing on edge and crossing at right angles in plan;
    // their overlap is 18 x 18 x 100.
    const string Cross =
      "{\"type\":\"box\",\"name\":\"A\",\"min\":[0,141,0],\"max\":[300,159,100]}," +
      "{\"type\":\"box\",\"name\":\"B\",\"min\":[141,0,0],\"max\":[159,300,100]}";

    // B's end stands against A's face over 18 x 18 x 300.
    const string EndAgainstFace =
      "{\"type\":\"box\",\"name\":\"A\",\"min\":[0,100,0],\"max\":[600,118,300]}," +
      "{\"type\":\"box\",\"name\":\"B\",\"min\":[200,100,0],\"max\":[218,400,300]}";

    [Fact]
    public void ManualModeReportsNoCrossingThenCutsHalfLapsWithTheDefaultSection()
    {
      // F, a board at 45 degrees, pokes its corner into A: a triangular overlap no box fits.
      // D and E cross like A and B, as lightweight extrusions.
      string model = "[" + Cross + ",{\"type\":\"box\",\"name\":\"C\",\"min\":[400,0,0],\"max\":[418,300,100]}," +
        "{\"type\":\"prism\",\"name\":\"F\",\"points\":[[50,150],[106.5685425,206.5685425],[93.8406204,219.2964646],[37.2720779,162.7279221]],\"z0\":0,\"height\":100}," +
        "{\"type\":\"extrusion\",\"name\":\"D\",\"points\":[[1000,141],[1300,141],[1300,159],[1000,159]],\"z0\":0,\"height\":100}," +
        "{\"type\":\"extrusion\",\"name\":\"E\",\"points\":[[1141,0],[1159,0],[1159,300],[1141,300]],\"z0\":0,\"height\":100}]";
      string output = Host.Run(model,
        "emJointAigaki", "A C", "", "",
        "emJointAigaki", "A F", "", "",
        "emJointAigaki", "A B", "", "", "Cancel",
        "emJointAigaki", "A B", "", "", "",
        "emJointAigaki", "D E", "", "", "");
      Assert.Contains("No intersecting parts were found", output);
      Assert.Contains("emJointAigaki: Cancel", output);
      Assert.Contains("emJointAigaki: Success", output);
      Assert.DoesNotContain("emJointAigaki: Failure", output);
      // Each notch is 18.2 wide (0.1 clearance each side), 18 through and 50.05 deep: 540000 - 16396.38.
      Assert.Contains("| (0,141,0)-(300,159,100) | volume=523603.62", output);
      Assert.Contains("| (141,0,0)-(159,300,100) | volume=523603.62", output);
      Assert.Contains("| (1000,141,0)-(1300,159,100) | volume=523603.62", output);
      Assert.Contains("| (1141,0,0)-(1159,300,100) | volume=523603.62", output);
      Assert.Contains("| (400,0,0)-(418,300,100) | volume=540000", output);
      Assert.Contains("| (37.2721,150,0)-(106.5685,219.2965,100) | volume=144000", output);
      // The cancelled run leaves neither its previews nor hidden originals behind.
      Assert.DoesNotContain("hidden", output);
      Assert.DoesNotContain("(unnamed)", output);
    }

    [Fact]
    public void ManualModeLeavesTheModelOnCancelAndKeepsTheDefaultSectionAfterAWrongPick()
    {
      // S is a surface that is none of the offered sections, picked once before three cancelled picks.
      string model = "[" + EndAgainstFace + "," +
        "{\"type\":\"surface\",\"name\":\"S\",\"points\":[[1000,0,0],[1100,0,0],[1100,100,0],[1000,100,0]]}]";
      string output = Host.Run(model,
        "emJointAigaki", "A B", "", "", "Cancel",
        "emJointAigaki", "A B", "", "", "Yes", "S", "Cancel", "Cancel", "Cancel", "");
      Assert.Contains("emJointAigaki: Cancel", output);
      Assert.Contains("emJointAigaki: Success", output);
      Assert.DoesNotContain("hidden", output);
      Assert.DoesNotContain("(unnamed)", output);
      Assert.Contains("| (0,100,0)-(600,118,300) | volume=3190843.62", output);
      Assert.Contains("| (200,100,0)-(218,400,300) | volume=1571113.71", output);
    }

    [Fact]
    public void ManualModeCutsHalfLapsWithAnotherSectionPickedByItsListedId()
    {
      // The other section halves the overlap across B.
      string model = "[" + EndAgainstFace + "]";
      using (var host = new RunningHost(Host.NewHome(), model))
      {
        foreach (var line in new[] { "emJointAigaki", "A B", "", "", "Yes", "?" }) host.Send(line);
        host.Send(Regex.Match(host.WaitFor("area=5400"), @"(\S+) \| Surface \| Default \| \(200,109,0\)-\(218,109,300\)").Groups[1].Value);
        host.Send("");
        string output = host.Finish();
        Assert.Contains("emJointAigaki: Success", output);
        Assert.DoesNotContain("[エラー]", output);
        Assert.Contains("| (0,100,0)-(600,118,300) | volume=3190587", output);
        Assert.Contains("| (200,109.05,0)-(218,400,300) | volume=1571130", output);
      }
    }

    [Fact]
    public void AutomaticModeCutsHalfLapsAndTheThroughHole()
    {
      // Beside the cross, an 18 mm board passes through a 30 mm one, which also holds a block inside it.
      string model = "[" + Cross + "," +
        "{\"type\":\"box\",\"name\":\"T\",\"min\":[1000,0,0],\"max\":[1400,200,30]}," +
        "{\"type\":\"box\",\"name\":\"P\",\"min\":[1100,91,-50],\"max\":[1300,109,80]}," +
        "{\"type\":\"box\",\"name\":\"E\",\"min\":[1320,20,5],\"max\":[1380,60,25]}]";
      string output = Host.Run(model, "emJointAigaki", "all", "", "Yes");
      Assert.Contains("Run Normal", output);
      Assert.Contains("Run penetration", output);
      // Notches 18.2 x 18 x 50.1: 540000 - 16412.76.
      Assert.Contains("| (0,141,0)-(300,159,100) | volume=523587.24", output);
      Assert.Contains("| (141,0,0)-(159,300,100) | volume=523587.24", output);
      // Hole 200.2 x 18.2 through 30: 2400000 - 109309.2; the passing board stays whole.
      Assert.Contains("| (1000,0,0)-(1400,200,30) | volume=2290690.8", output);
      Assert.Contains("| (1100,91,-50)-(1300,109,80) | volume=468000", output);
      // The block cannot be cut out of the board it lies in, and both stay as they are.
      Assert.Contains("| (1320,20,5)-(1380,60,25) | volume=48000", output);
      Assert.Contains("emJointAigaki: Success", output);
    }

    [Fact]
    public void ConvexHullIsCounterClockwiseFromTheLowestXWithoutRepeatsOrCollinearPoints()
    {
      var points = new List<Point2d>
      {
        new Point2d(4, 4), new Point2d(2, 2), new Point2d(0, 4), new Point2d(2, 0),
        new Point2d(4, 0), new Point2d(0, 0), new Point2d(4, 4), new Point2d(4, 2),
      };
      Assert.Equal(new[] { new Point2d(0, 0), new Point2d(4, 0), new Point2d(4, 4), new Point2d(0, 4) },
        ConvexHull.ComputeConvexHull(points));

      // A clockwise input comes back counter-clockwise; a tie on X starts at the lower Y.
      var triangle = new List<Point2d> { new Point2d(0, 3), new Point2d(5, 1), new Point2d(0, 1) };
      Assert.Equal(new[] { new Point2d(0, 1), new Point2d(5, 1), new Point2d(0, 3) },
        ConvexHull.ComputeConvexHull(triangle));

      // Degenerate inputs: points on a line keep their ends, fewer than three stay as they are, sorted.
      Assert.Equal(new[] { new Point2d(0, 0), new Point2d(2, 2) },
        ConvexHull.ComputeConvexHull(new List<Point2d> { new Point2d(1, 1), new Point2d(2, 2), new Point2d(0, 0) }));
      Assert.Equal(new[] { new Point2d(0, 0), new Point2d(1, 1) },
        ConvexHull.ComputeConvexHull(new List<Point2d> { new Point2d(1, 1), new Point2d(0, 0), new Point2d(1, 1) }));
    }

    [Fact]
    public void OnlyBoardsThatShareVolumeArePaired()
    {
      var doc = RhinoDoc.ActiveDoc;
      ObjRef Add(double x0, double y0, double x1, double y1) =>
        new ObjRef(doc.Objects.AddBrep(Board(x0, y0, x1, y1)));

      var a = Add(0, 141, 300, 159);      // along X
      var b = Add(141, 0, 159, 300);      // crosses a
      var touching = Add(300, 0, 318, 300); // meets a's end face only
      var apart = Add(500, 0, 518, 300);
      var c = Add(200, 0, 218, 300);      // crosses a, not b

      var aigaki = new Aigaki(new[] { a, b, touching, apart, c }, 0.1, doc);
      aigaki.RunFindPairs();
      Assert.Equal(new[] { "0-1", "0-4" }, aigaki.pairs.Select(p => p[0] + "-" + p[1]));
      Assert.Equal(0, aigaki.errorCode);

      var none = new Aigaki(new[] { a, touching, apart }, 0.1, doc);
      none.RunFindPairs();
      Assert.Empty(none.pairs);
      Assert.Equal(1, none.errorCode);
    }

    // A board 100 high standing on Z = 0 over the rectangle (x0,y0)-(x1,y1).
    static Brep Board(double x0, double y0, double x1, double y1)
    {
      var outline = new PolylineCurve(new[]
      {
        new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0),
      });
      return Extrusion.Create(outline, 100, true).ToBrep();
    }
  }
}
