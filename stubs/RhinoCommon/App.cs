// Stand-in for the host's API (RhinoCommon): the application — command-line output, the host's line reader, scripts (_-Export) and the host account.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.Geometry;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RhinoHost")]

namespace Rhino
{
  public static partial class RhinoApp
  {
    public static void WriteLine() => Console.Out.WriteLine();
    public static void WriteLine(string message) => Console.Out.WriteLine(message);
    public static void WriteLine(string format, object arg0) => Console.Out.WriteLine(format, arg0);

    // No host account is signed in here.
    public static bool UserIsLoggedIn => false;
    public static string LoggedInUserName => "";

    // Only `_-Export "file.stl" _Enter` is understood: the selected, visible meshes of the active document go to the file.
    public static bool RunScript(string script, bool echo)
    {
      if (echo) WriteLine(script);
      var tokens = Regex.Matches(script ?? "", "\"([^\"]*)\"|(\\S+)").Cast<Match>()
        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
      int i = tokens.FindIndex(t => t.TrimStart('_', '-', '!').Equals("Export", StringComparison.OrdinalIgnoreCase));
      var doc = RhinoDoc.ActiveDoc;
      if (i < 0 || i + 1 >= tokens.Count || doc == null) { WriteLine($"RunScript: not supported here: {script}"); return false; }
      string path = tokens[i + 1];
      var meshes = doc.Objects.Live.Where(o => o.IsSelected && !o.IsHidden && o.Geom is Mesh).Select(o => o.Geom).ToList();
      if (meshes.Count == 0) { WriteLine("Export: no mesh is selected."); return false; }
      bool ok = DocGeometry.WriteStl(meshes, path);
      WriteLine(ok ? $"Export: {meshes.Count} mesh(es) written to {path}" : $"Export: could not write {path}");
      return ok;
    }
  }

  // The host's command line: prompts go to standard output, answers come one line each from standard input.
  internal static class HostConsole
  {
    internal static TextReader In; // set by the host; Console.In otherwise

    // Prints the prompt and returns the next line, or null at the end of input. Input that does not come
    // from a terminal is echoed, so a run's output reads as a transcript.
    internal static string Ask(string prompt)
    {
      Console.Out.Write(prompt);
      string line = (In ?? Console.In).ReadLine();
      if (line == null || Console.IsInputRedirected) Console.Out.WriteLine(line ?? "<end of input>");
      return line;
    }
  }
}
