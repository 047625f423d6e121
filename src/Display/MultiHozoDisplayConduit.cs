/*
 * Draws a list of Breps as wireframes while the viewport draws, each in a color taken in turn from
 * a fixed palette. It also switches the active view to a named display mode for a while.
 * SetPreview supplies the Breps and builds one color per Brep, and PreDrawObjects draws them by
 * matching index. ViewModeSwitcher changes the mode in its constructor and puts the old mode back
 * in Dispose, so it belongs in a using block around the work that needs that mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using Rhino.Display;


namespace AlvoZo.Display
{
  internal class MultiHozoDisplayConduit : BaseDrawConduit
  {
    private List<Brep> _preview;
    private List<Color> _colors;
    private List<Color> _predefinedColors;
    /// <summary>
    /// Constructor
    /// </summary>
    public MultiHozoDisplayConduit() : base()
    {
      _preview = new List<Brep>();
      _colors = new List<Color>();
      _predefinedColors = new List<Color>
      {
          Color.FromArgb(255, 90, 90),
          Color.FromArgb(90, 255, 90),
          Color.FromArgb(90, 90, 255),
          Color.FromArgb(255, 255, 90),
          Color.FromArgb(255, 90, 255),
          Color.FromArgb(90, 255, 255),
          Color.FromArgb(255, 170, 0),
          Color.FromArgb(170, 0, 255),
          Color.FromArgb(0, 255, 170)
      };


    }
    public void SetPreview(List<Brep> preview)
    {
      // The caller's list is held by reference, and _colors is sized to its count at this moment.
      _preview = preview;
      _colors = new List<Color>();
      for (int i = 0; i < preview.Count; i++)
      {
        // Colors cycle through the nine palette entries: with 10 Breps, index 9 gets 9 % 9 = 0,
        // which is the first color again.
        _colors.Add(_predefinedColors[i % _predefinedColors.Count]);
      }
    }

    protected override void PreDrawObjects(DrawEventArgs e)
    {
      if (_preview == null)
        return;
      base.PreDrawObjects(e);
      for (int i = 0; i < _preview.Count; i++)
      {
        e.Display.DrawBrepWires(_preview[i], _colors[i]);
      }
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

    }
  }

  internal class ViewModeSwitcher : IDisposable
  {
    private RhinoDoc _doc;
    private DisplayModeDescription _originalMode;
    private RhinoView _view;

    public ViewModeSwitcher(RhinoDoc doc, string modeName)
    {
      _doc = doc;
      _view = doc.Views.ActiveView;
      _originalMode = _view.ActiveViewport.DisplayMode;

      var targetMode = DisplayModeDescription.FindByName(modeName);
      // The switch and redraw are skipped when the view already uses the target mode; Dispose
      // still restores the saved mode and redraws.
      if (_originalMode.Id != targetMode.Id)
      {
        _view.ActiveViewport.DisplayMode = targetMode;
        _view.Redraw();
      }
    }
    public void Dispose()
    {
      if (_view != null && _originalMode != null)
      {
        _view.ActiveViewport.DisplayMode = _originalMode;
        _view.Redraw();
      }

    }
  }
}
