using Rhino.Display;
using Rhino.Geometry;

namespace AlvoZo
{
    /// <summary>
    /// Display conduit that draws one mesh shaded in a fixed teal colour, over other objects,
    /// before the scene's objects are drawn.
    /// </summary>
    internal class DrawMeshConduit : DisplayConduit
    {
        private readonly Mesh m_mesh;
        private readonly System.Drawing.Color m_color;
        private readonly DisplayMaterial m_material;
        public DrawMeshConduit(Mesh mesh)
        {
            m_mesh = mesh;
            m_color = System.Drawing.Color.FromArgb(0, 136, 146);
            m_material = new DisplayMaterial { Diffuse = m_color };
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            // Depth writing and testing are turned off so the preview shows through the boards
            // instead of being hidden by them, and turned back on for the scene's objects.
            e.Display.EnableDepthWriting(false);
            e.Display.EnableDepthTesting(false);
            base.PreDrawObjects(e);

            e.Display.DrawMeshShaded(m_mesh, m_material);

            e.Display.EnableDepthWriting(true);
            e.Display.EnableDepthTesting(true);
        }
    }
}
