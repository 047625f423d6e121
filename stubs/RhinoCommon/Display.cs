// Stand-in for the host's API (RhinoCommon): display conduits, called by Views.Redraw with a pipeline that draws nothing.
using System;
using System.Collections.Generic;

namespace Rhino.Display
{
  public partial class DisplayConduit
  {
    internal static readonly List<DisplayConduit> Active = new List<DisplayConduit>();
    bool _enabled;
    public bool Enabled
    {
      get => _enabled;
      set
      {
        if (value == _enabled) return;
        _enabled = value;
        lock (Active) { if (value) Active.Add(this); else Active.Remove(this); }
      }
    }
    protected virtual void PreDrawObjects(DrawEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }
    internal void DrawAll(DrawEventArgs e)
    {
      PreDrawObjects(e); PostDrawObjects(e); DrawForeground(e);
    }
  }
}
