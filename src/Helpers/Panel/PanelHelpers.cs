/*
 * Static helpers for planar panel breps: one measures thickness after undoing a panel's rotation,
 * and one enlarges a face slightly within its own plane.
 */
using AlvoZo.Alignment;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace AlvoZo.Helpers.Panel
{
    public static class PanelHelpers
    {
        /// <summary>
        /// パネル形状から厚みを計算します。
        /// </summary>
        /// <param name="planarBrep"></param>
        /// <returns></returns>
        public static double CulcPanelThickness(Brep planarBrep)
        {
            // Works on a duplicate, so CancelObjectRotation's changes never reach the caller's
            // brep. The height is measured on the processed copy.
            var brep = planarBrep.Duplicate() as Brep;
            var process = new CancelObjectRotation(brep, null, null, RhinoDoc.ActiveDoc);
            process.Run();
            return TalvidorDesignToolsUtility.GetBrepHeight(brep, false);
        }

        /// <summary>
        /// つなぎ目が埋まるようにサーフェスを拡大する。
        /// </summary>
        /// <param name="surface"></param>
        /// <returns></returns>
        public static Brep ScaleSrf(Brep surface)
        {
            Point3d centroid = AreaMassProperties.Compute(surface).Centroid;
            Vector3d normal = surface.Surfaces[0].NormalAt(0.5, 0.5);
            // Scales by 1.01 along the plane's X and Y through the centroid and by 1 along the
            // normal, so a 200-wide face becomes 202 wide and stays flat.
            Transform transform = Transform.Scale(new Plane(centroid, normal), 1.01, 1.01, 1);

            Brep duplicateBrep = surface.DuplicateBrep();
            duplicateBrep.Transform(transform);

            return duplicateBrep;
        }
    }
}
