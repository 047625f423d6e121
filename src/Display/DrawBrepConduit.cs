/*
 * Draws one Brep's wireframe in a fixed color during PreDrawObjects, after the base class has
 * turned depth testing and writing off, so the edges show regardless of depth.
 */
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
namespace AlvoZo.Display
{
    internal class DrawBrepConduit : BaseDrawConduit
    {
        private readonly Brep _brep;
        private readonly Color _color;

        public DrawBrepConduit(Brep brep, Color color)
        {
            this._brep = brep;
            this._color = color;
        }

        protected override void PreDrawObjects(Rhino.Display.DrawEventArgs e)
        {
            base.PreDrawObjects(e);
            e.Display.DrawBrepWires(this._brep, this._color);
        }
    }
}
