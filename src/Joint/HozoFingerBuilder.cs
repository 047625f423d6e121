/*
 * Builds the finger boxes for every joint surface in a HozoPayload. BuildFingers walks the
 * per-surface lists, MakeFingers spaces the boxes along the width vector, and
 * MakeFingerSupportObject builds each box and flips it if it points into osu. Each box's height
 * comes from fingerLengthList.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using AlvoZo.Classes.Hozo; // Payload namespaceを参照

namespace AlvoZo.Joint
{
    public class HozoFingerBuilder
    {
        public List<Brep> BuildFingers(HozoPayload payload)
        {
            var fingers = new List<Brep>();

            for (int i = 0; i < payload.osuHozoSurfaces.Count; i++)
            {
                // Surfaces with a zero or negative count add nothing, but index i must still be
                // valid in fingerNumList.
                if (payload.fingerNumList[i] > 0)
                {
                    fingers.AddRange(
                        MakeFingers(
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

            return fingers;
        }

        private List<Brep> MakeFingers(
            Point3d osuReferencePoint,
            int fingerNum,
            double fingerWidth,
            double fingerLength,
            double osuDepth,
            Vector3d osuWidthVector,
            Vector3d osuDepthVector,
            HozoPayload payload)
        {
            var fingers = new List<Brep>();
            var shift = 0.0;

            for (int i = 0; i < fingerNum; i++)
            {
                // Box i starts at (2i+1) × fingerWidth, for example 8, 24 and 40 for width 8; this
                // matches HozoHoleBuilder, so each finger meets its hole.
                shift = i == 0 ? fingerWidth : shift + 2 * fingerWidth;
                var point = osuReferencePoint + (osuWidthVector * shift);
                fingers.Add(MakeFingerSupportObject(point, fingerWidth, fingerLength, osuDepth, osuWidthVector, osuDepthVector, payload));
            }

            return fingers;
        }

        private Brep MakeFingerSupportObject(
            Point3d point,
            double fingerWidth,
            double fingerLength,
            double osuDepth,
            Vector3d osuWidthVector,
            Vector3d osuDepthVector,
            HozoPayload payload)
        {
            // Starting 0.1 behind the point along the normal, with 0.1 added to the height, gives
            // the box 0.1 of overlap with osu when it extends along the normal.
            var supportPoint = point - (payload.osuNormalVector * 0.1);
            var supportPlane = new Plane(supportPoint, osuWidthVector, osuDepthVector);
            var rectangle = new Rectangle3d(supportPlane, fingerWidth, osuDepth);
            
            var extrusion = Extrusion.Create(rectangle.ToPolyline().ToPolylineCurve(), fingerLength + 0.1, true);
            var areaMassProperties = AreaMassProperties.Compute(extrusion);
            var center = areaMassProperties.Centroid;

            // A centroid strictly inside osu means the box grew into the part, so the outline is
            // reversed and re-extruded to point away from it.
            if (payload.osu.IsPointInside(center, payload.tolerance, true))
            {
                var polylineCurve = rectangle.ToPolyline().ToPolylineCurve();
                polylineCurve.Reverse();
                extrusion = Extrusion.Create(polylineCurve, fingerLength + 0.1, true);
            }

            return extrusion.ToBrep();
        }
    }
}
