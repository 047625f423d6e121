using Rhino.Display;
using Rhino.Geometry;

namespace AlvoZo
{
    /// <summary>
    /// Display conduit that draws the wire edges of one brep in the given colour, over the rest of
    /// the scene.
    /// </summary>
    internal class DrawBrepConduit : DisplayConduit
    {
        private readonly Brep b_brep;
        private readonly System.Drawing.Color b_color;
        public DrawBrepConduit(Brep brep, System.Drawing.Color color)
        {
            b_brep = brep;
            b_color = color;
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // With depth testing off, the wires stay visible even where the boards would cover
            // them; it is turned back on for the scene's objects.
            e.Display.EnableDepthWriting(false);
            e.Display.EnableDepthTesting(false);
            base.PreDrawObjects(e);

            e.Display.DrawBrepWires(b_brep, b_color);

            e.Display.EnableDepthWriting(true);
            e.Display.EnableDepthTesting(true);
        }
    }
}
