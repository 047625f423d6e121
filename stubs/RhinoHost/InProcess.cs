// Stand-in for the host (Rhino) started inside the caller's own process, so that a run can reach the plug-in's Eto windows through Eto's API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Application = Eto.Forms.Application;
using Window = Eto.Forms.Window;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
  /// <summary>
  /// What RhinoHost.exe does, in the caller's process: <see cref="Start"/> then <see cref="Run"/> with
  /// typed lines; windows the commands leave open stay reachable through Application.Instance.Windows
  /// and are driven through Eto's own API (Text, Checked, SelectedIndex, PerformClick...).
  /// The plug-in and its commands are loaded once per process, as the host loads a plug-in once;
  /// every start gives a new document and re-reads the plug-in settings from its home.
  /// Output goes to Console.Out.
  /// </summary>
  public static class InProcessHost
  {
    static Dictionary<string, Command> commands;

    public static RhinoDoc Doc { get; private set; }

    /// <summary>
    /// Starts the host: closes the windows a previous start left open, starts the Eto application,
    /// keeps the plug-in settings in home/.rhinohost, makes a new active document with the objects of
    /// the model file (or none), and loads the plug-in (RHINOHOST_PLUGIN, else beside RhinoHost.exe).
    /// </summary>
    public static RhinoDoc Start(string home, string modelPath = null)
    {
      StandInEtoPlatform.EnsureStarted();
      CloseWindows();
      PersistentSettings.Home = home;
      lock (PlugIn.Loaded) foreach (var p in PlugIn.Loaded) p.ReloadSettings();
      Doc = RhinoDoc.CreateActive(modelPath == null ? null : Path.GetFullPath(modelPath));
      if (modelPath != null && !ModelFile.Load(Doc, Doc.Path)) throw new InvalidDataException($"Model file {modelPath} could not be loaded.");
      commands = commands ?? Program.LoadPlugIn(Program.PlugInPath()) ?? throw new InvalidOperationException("The plug-in could not be loaded.");
      return Doc;
    }

    /// <summary>Runs the lines as typed on the host's command line: command names and the answers to their prompts.</summary>
    public static void Run(params string[] lines)
    {
      if (commands == null) throw new InvalidOperationException("Start the host first.");
      var typed = HostConsole.In;
      HostConsole.In = new StringReader(string.Join("\n", lines));
      try { Program.RunCommandLines(commands, Doc); }
      finally { HostConsole.In = typed; }
    }

    /// <summary>Prints the document as RhinoHost.exe does at the end of input.</summary>
    public static void PrintDocument() => Program.PrintDocument(Doc);

    /// <summary>Closes every open window, as when the host quits.</summary>
    public static void CloseWindows()
    {
      foreach (var w in Application.Instance?.Windows.ToList() ?? new List<Window>()) w.Close();
    }
  }
}
