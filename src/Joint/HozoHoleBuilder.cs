/*
 * Builds the boxes that are subtracted from mesu, one per finger, using the same layout as
 * HozoFingerBuilder so each hole matches a finger. Each box is enlarged by payload.offset on every
 * side in the surface plane, made payload.tolerance deeper than the finger, and then oriented to
 * extend into mesu.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using AlvoZo.Classes.Hozo; // Payload namespaceを参照

namespace AlvoZo.Joint
{
    public class HozoHoleBuilder
    {
        public List<Brep> BuildHoles(HozoPayload payload)
        {
            var holes = new List<Brep>();

            for (int i = 0; i < payload.osuHozoSurfaces.Count; i++)
            {
                // Only surfaces with a positive finger count get holes, the same as BuildFingers,
                // so both lists cover the same surfaces.
                if (payload.fingerNumList[i] > 0)
                {
                    holes.AddRange(
                        MakeHoles(
                            payload.osuReferencePointList[i],
                            payload.fingerNumList[i],
                            payload.fingerWidthList[i],
                            payload.fingerLengthList[i],
                            payload.osuDepthList[i],
                            payload.osuWidthVectorList[i],
                            payload.osuDepthVectorList[i],
                            payload));
                }
            }

            return holes;
        }

        private List<Brep> MakeHoles(
            Point3d osuReferencePoint,
            int fingerNum,
            double fingerWidth,
            double fingerLength,
            double osuDepth,
            Vector3d osuWidthVector,
            Vector3d osuDepthVector,
            HozoPayload payload)
        {
            var holes = new List<Brep>();
            var shift = 0.0;

            for (int i = 0; i < fingerNum; i++)
            {
                // Box i starts at (2i+1) × fingerWidth along the width vector, the same as the
                // fingers.
                shift = i == 0 ? fingerWidth : shift + 2 * fingerWidth;
                var point = osuReferencePoint + (osuWidthVector * shift);
                holes.Add(MakeHoleSupportObject(point, fingerWidth, fingerLength, osuDepth, osuWidthVector, osuDepthVector, payload));
            }

            return holes;
        }

        private Brep MakeHoleSupportObject(
            Point3d point,
            double fingerWidth,
            double fingerLength,
            double osuDepth,
            Vector3d osuWidthVector,
            Vector3d osuDepthVector,
            HozoPayload payload)
        {
            // Moving the corner back by offset along width and depth, while widening by 2 ×
            // offset, centers the clearance; with fingerWidth 10, osuDepth 20 and offset 0.1, the
            // 10 × 20 finger gets a 10.2 × 20.2 hole.
            var supportPoint = point - (osuWidthVector * payload.offset) - (osuDepthVector * payload.offset);
            supportPoint -= payload.osuNormalVector * 0.1;

            var supportPlane = new Plane(supportPoint, osuWidthVector, osuDepthVector);
            var rectangle = new Rectangle3d(supportPlane, fingerWidth + 2 * payload.offset, osuDepth + 2 * payload.offset);
            
            // The added payload.tolerance makes the hole deeper than the finger's fingerLength +
            // 0.1.
            var extrusion = Extrusion.Create(rectangle.ToPolyline().ToPolylineCurve(), fingerLength + 0.1 + payload.tolerance, true);
            var areaMassProperties = AreaMassProperties.Compute(extrusion);
            var center = areaMassProperties.Centroid;

            // This test is the opposite of the finger builder's: when the centroid is not strictly
            // inside mesu, the box points away from it and is flipped.
            if (payload.mesu.IsPointInside(center, payload.tolerance, true) == false)
            {
                var polylineCurve = rectangle.ToPolyline().ToPolylineCurve();
                polylineCurve.Reverse();
                extrusion = Extrusion.Create(polylineCurve, fingerLength + 0.1 + payload.tolerance, true);
            }

            return extrusion.ToBrep();
        }
    }
}
