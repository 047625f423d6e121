/*
 * Previews a pair of Breps as wireframes, each in the matching color given to the constructor.
 * Nothing is drawn until SetPreview supplies a pair, and setting null stops the drawing again.
 */
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace AlvoZo.Display
{
    internal class HozoDisplayConduit : BaseDrawConduit
    {
        private Tuple<Brep, Brep> _preview;
        private Tuple<Color, Color> _colors;

        public HozoDisplayConduit(Color osuColor, Color mesuColor)
        {
            _preview = null;
            _colors = new Tuple<Color, Color>(osuColor, mesuColor);
        }

        public void SetPreview(Tuple<Brep, Brep> preview)
        {
            _preview = preview;
        }

        protected override void PreDrawObjects(Rhino.Display.DrawEventArgs e)
        {
            // Returning here also skips base.PreDrawObjects, so depth stays as it was for this
            // pass; PostDrawObjects still turns it back on.
            if (_preview == null) return;

            base.PreDrawObjects(e);
            e.Display.DrawBrepWires(_preview.Item1, _colors.Item1);
            e.Display.DrawBrepWires(_preview.Item2, _colors.Item2);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
