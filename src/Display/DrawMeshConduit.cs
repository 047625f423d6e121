/*
 * Draws one mesh shaded during PreDrawObjects, after the base class turns depth off, using a
 * display material whose diffuse color is set once in the constructor.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace AlvoZo.Display
{
    internal class DrawMeshConduit : BaseDrawConduit
    {
        private readonly Mesh _mesh;
        private readonly DisplayMaterial _material = new DisplayMaterial();

        public DrawMeshConduit(Mesh mesh, Color color)
        {
            this._mesh = mesh;
            this._material.Diffuse = color;
        }

        protected override void PreDrawObjects(Rhino.Display.DrawEventArgs e)
        {
            base.PreDrawObjects(e);
            e.Display.DrawMeshShaded(this._mesh, this._material);
        }
    }
}
