// Stand-in for the host's API (RhinoCommon): commands and plug-ins as the host runs them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Rhino.Commands
{
  public abstract partial class Command
  {
    protected Command() { }
    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    // The host's way into the protected RunCommand.
    public Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
  }

  public partial class CommandStyleAttribute
  {
    public CommandStyleAttribute(Style styles) { Styles = styles; }
    public Style Styles { get; }
  }
}

namespace Rhino.PlugIns
{
  public abstract partial class PlugIn
  {
    internal static readonly List<PlugIn> Loaded = new List<PlugIn>();
    PersistentSettings _settings;
    protected PlugIn() { lock (Loaded) Loaded.Add(this); }
    // The id is the assembly's [assembly: Guid], as the host reads it.
    internal Guid Id => Guid.TryParse(((GuidAttribute)Attribute.GetCustomAttribute(GetType().Assembly, typeof(GuidAttribute)))?.Value, out var g) ? g : GetType().GUID;
    public string Version => GetType().Assembly.GetName().Version.ToString();
    public PersistentSettings Settings => _settings ?? (_settings = PersistentSettings.ForPlugIn(Id));
    // Read again from the file at the next use, as at a new start of the host.
    internal void ReloadSettings() => _settings = null;
    public static PlugIn Find(Guid pluginId) { lock (Loaded) return Loaded.Find(p => p.Id == pluginId); }
  }
}
