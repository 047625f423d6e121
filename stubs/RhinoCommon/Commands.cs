// Stand-in for the host's API (RhinoCommon): commands and plug-ins as the host runs them.
using System;
using System.Collections.Generic;

namespace Rhino.Commands
{
  public abstract partial class Command
  {
    protected Command() { }
    public abstract string EnglishName { get; }
    public virtual string LocalName => EnglishName;
    public Guid Id => GetType().GUID;
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    /// <summary>The host's way into a command's protected RunCommand.</summary>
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
    protected PlugIn() { lock (Loaded) Loaded.Add(this); }
    public Guid Id => Guid.TryParse(((System.Runtime.InteropServices.GuidAttribute)Attribute.GetCustomAttribute(GetType().Assembly, typeof(System.Runtime.InteropServices.GuidAttribute)))?.Value, out var g) ? g : GetType().GUID;
    public string Version => GetType().Assembly.GetName().Version.ToString();
    public static PlugIn Find(Guid id) { lock (Loaded) return Loaded.Find(p => p.Id == id); }
  }
}
