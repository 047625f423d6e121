using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace AlvoZo.Tests
{
  public class FilletAndFingerJointTests
  {
    // One relief of a 6.35 mill with a T-bone (A, B): half a 36-gon of radius 6.35/2 + 0.01.
    const double TBone = 15.854;

    const string LShape = "[[0,0,0],[100,0,0],[100,40,0],[40,40,0],[40,100,0],[0,100,0]]";
    const string LPrism = "[[0,0],[100,0],[100,40],[40,40],[40,100],[0,100]]";
    // Two tabs of 18 by 18 on the lower edge of a 150 by 82 board.
    const string Tabs = "[[0,18],[30,18],[30,0],[48,0],[48,18],[90,18],[90,0],[108,0],[108,18],[150,18],[150,100],[0,100]]";

    // The area or volume printed for the named object in the document list.
    static double Measure(string output, string name)
    {
      var m = Regex.Match(output, "^" + Regex.Escape(name) + @" \|.*\| (?:area|volume)=([-0-9.]+)\s*$", RegexOptions.Multiline);
      Assert.True(m.Success, $"{name} not in the document:\n{output}");
      return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    static string Flat(string points) => Regex.Replace(points, @"\[(-?[0-9.]+),(-?[0-9.]+)\]", "[$1,$2,0]");

    [Fact]
    public void Fillet2DCutsADogBoneIntoTheConcaveCornerOfASurface()
    {
      string output = Host.Run("[{\"type\":\"surface\",\"name\":\"L\",\"points\":" + LShape + "}]", "emFillet2D", "L", "0");
      Assert.Contains("emFillet2D: Success", output);
      Assert.Contains("| Surface |", output);
      // The dog-bone circle sits on the bisector at half the mill from the corner; only its rim bites.
      Assert.Equal(6400 - 5.773, Measure(output, "L"), 0.01);
    }

    [Fact]
    public void Fillet3DGrowsTheHoleOfASolidAtEachCorner()
    {
      string model = "[{\"type\":\"prism\",\"name\":\"P\",\"points\":[[0,0],[100,0],[100,100],[0,100]],\"z0\":0,\"height\":18,"
        + "\"holes\":[[[30,30],[70,30],[70,70],[30,70]]]},"
        + "{\"type\":\"extrusion\",\"name\":\"E\",\"points\":" + LPrism + ",\"z0\":0,\"height\":18}]";
      string output = Host.Run(model, "emFillet3D", "P E", "1");
      Assert.Contains("emFillet3D: Success", output);
      Assert.Contains("P | ", output);
      Assert.Contains("| Closed polysurface |", output);
      Assert.Equal((8400 - 4 * TBone) * 18, Measure(output, "P"), 0.2);
      // A lightweight extrusion is filleted like any other solid.
      Assert.Equal((6400 - TBone) * 18, Measure(output, "E"), 0.2);
    }

    [Fact]
    public void FingerJointOffset2DNarrowsTheTabsOfASurface()
    {
      string output = Host.Run("[{\"type\":\"surface\",\"name\":\"F\",\"points\":" + Flat(Tabs) + "}]", "emFingerJointOffset2D", "F", "18", "0.2");
      Assert.Contains("emFingerJointOffset2D: Success", output);
      // Four tab sides of 18 each move 0.2 inward; the tab ends and the board edges stay.
      Assert.Equal(12948 - 4 * 0.2 * 18, Measure(output, "F"), 0.0001);
      Assert.Contains("(0,0,0)-(150,100,0)", output);
    }

    [Fact]
    public void FingerJointOffset3DNarrowsTheTabsOfASolid()
    {
      string output = Host.Run("[{\"type\":\"prism\",\"name\":\"F\",\"points\":" + Tabs + ",\"z0\":0,\"height\":18}]", "emFingerJointOffset3D", "F", "18", "0.2");
      Assert.Contains("emFingerJointOffset3D: Success", output);
      Assert.Contains("| Closed polysurface |", output);
      Assert.Contains("(0,0,0)-(150,100,18)", output);
      Assert.Equal((12948 - 4 * 0.2 * 18) * 18, Measure(output, "F"), 0.001);
    }

    [Fact]
    public void OnlyConcaveCornersBetween30And150DegreesGetReliefs()
    {
      // L: five convex corners and one concave; Hole: four hole corners; V20/V40: a V notch opening
      // 20 and 40 degrees; B165/B140: the top edge bent inward to 165 and 140 degrees.
      string model = "[{\"type\":\"surface\",\"name\":\"L\",\"points\":" + LShape + "},"
        + "{\"type\":\"surface\",\"name\":\"Hole\",\"points\":[[200,0,0],[300,0,0],[300,100,0],[200,100,0]],\"holes\":[[[230,30,0],[270,30,0],[270,70,0],[230,70,0]]]},"
        + "{\"type\":\"surface\",\"name\":\"V20\",\"points\":[[0,200,0],[100,200,0],[100,300,0],[57.0531,300,0],[50,260,0],[42.9469,300,0],[0,300,0]]},"
        + "{\"type\":\"surface\",\"name\":\"V40\",\"points\":[[0,400,0],[100,400,0],[100,500,0],[64.5588,500,0],[50,460,0],[35.4412,500,0],[0,500,0]]},"
        + "{\"type\":\"surface\",\"name\":\"B165\",\"points\":[[0,600,0],[100,600,0],[100,700,0],[50,693.4174,0],[0,700,0]]},"
        + "{\"type\":\"surface\",\"name\":\"B140\",\"points\":[[0,800,0],[100,800,0],[100,900,0],[50,881.8015,0],[0,900,0]]}]";
      string output = Host.Run(model, "emFillet2D", "L Hole V20 V40 B165 B140", "2");
      Assert.Equal(6400 - TBone, Measure(output, "L"), 0.01);
      Assert.Equal(8400 - 4 * TBone, Measure(output, "Hole"), 0.01);
      Assert.Equal(10000 - 40 * 7.0531, Measure(output, "V20"), 0.0001);
      Assert.Equal(10000 - 50 * 6.5826, Measure(output, "B165"), 0.0001);
      Assert.True(Measure(output, "V40") < 10000 - 40 * 14.5588 - 1);
      Assert.Equal(10000 - 50 * 18.1985 - TBone, Measure(output, "B140"), 0.01);
    }

    [Fact]
    public void OnlySquareFingerEdgesNearTheThicknessAreMoved()
    {
      // The same two tabs with sides of 30 (too long) and slanted sides.
      string model = "[{\"type\":\"surface\",\"name\":\"T30\",\"points\":[[0,230,0],[30,230,0],[30,200,0],[48,200,0],[48,230,0],[90,230,0],[90,200,0],[108,200,0],[108,230,0],[150,230,0],[150,300,0],[0,300,0]]},"
        + "{\"type\":\"surface\",\"name\":\"Slant\",\"points\":[[0,418,0],[30,418,0],[33,400,0],[45,400,0],[48,418,0],[90,418,0],[93,400,0],[105,400,0],[108,418,0],[150,418,0],[150,500,0],[0,500,0]]}]";
      string output = Host.Run(model, "emFingerJointOffset2D", "T30 Slant", "18", "0.2");
      Assert.Equal(150 * 70 + 2 * 18 * 30, Measure(output, "T30"), 0.0001);
      Assert.Equal(150 * 82 + 2 * 18 * 15, Measure(output, "Slant"), 0.0001);
    }
  }
}
