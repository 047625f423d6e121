/*
 * Builds a finger joint between the two solids held in an ArarePayload. For each joint surface,
 * rectangular boxes are laid out along that surface's width direction. The boxes are added to osu
 * with a boolean union, and slightly larger boxes are cut from mesu with a boolean difference.
 * MakeAll loops over the surfaces, MakeFingers and MakeHoles place the boxes, and the two
 * support-object methods build each box and point it the right way; Run just calls MakeAll.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using AlvoZo.Classes.Hozo;

namespace AlvoZo.Joint
{
    public class Arare
    {
        private ArarePayload _payload;
        /// <summary>
        /// Set only when both booleans in MakeAll succeed; a failed run leaves the previous values
        /// in place.
        /// </summary>
        private Brep generatedOsu;
        private Brep generatedMesu;
        
        // Constructor accepts an ArarePayload instance.
        public Arare(ArarePayload payload)
        {
            _payload = payload;
        }

        private Brep MakeFingerSupportObject(Point3d point, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            // The base sits 0.1 behind the point along osuNormalVector and the height gets 0.1
            // extra, so a box extending along the normal overlaps 0.1 behind the point and ends
            // mesuThickness past it.
            Point3d supportPoint = point - _payload.osuNormalVector * 0.1;
            Plane supportPlane = new Plane(supportPoint, osuWidthVector, osuDepthVector);

            Rectangle3d rectangle = new Rectangle3d(supportPlane, fingerWidth, osuDepth);

            // The extrusion direction follows the outline's orientation, so the box is built first
            // and then tested.
            Extrusion extrusion = Extrusion.Create(rectangle.ToPolyline().ToPolylineCurve(), _payload.mesuThickness + 0.1, true);

            AreaMassProperties areaMassProperties = AreaMassProperties.Compute(extrusion);
            Point3d center = areaMassProperties.Centroid;

            // An area centroid strictly inside osu means the box grew into the part, so the
            // outline is reversed and re-extruded to point the other way; the cap flag keeps it a
            // closed solid for the booleans.
            if (_payload.osu.IsPointInside(center, _payload.tolerance, true))
            {
                PolylineCurve polylineCurve = rectangle.ToPolyline().ToPolylineCurve();
                polylineCurve.Reverse();
                extrusion = Extrusion.Create(polylineCurve, _payload.mesuThickness + 0.1, true);
            }

            return extrusion.ToBrep();
        }

        private Brep MakeHoleSupportObject(Point3d point, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            // Moving the corner back by offset along width and depth, while widening by 2 ×
            // offset, centers the clearance; for example, fingerWidth 10, osuDepth 20 and offset
            // 0.1 give a 10.2 × 20.2 hole around the 10 × 20 finger.
            Point3d supportPoint = point - osuWidthVector * _payload.offset - osuDepthVector * _payload.offset;
            supportPoint -= _payload.osuNormalVector * 0.1;

            Plane supportPlane = new Plane(supportPoint, osuWidthVector, osuDepthVector);
            Rectangle3d rectangle = new Rectangle3d(supportPlane, fingerWidth + 2 * _payload.offset, osuDepth + 2 * _payload.offset);

            // The extra tolerance makes the hole deeper than the finger's mesuThickness + 0.1.
            Extrusion extrusion = Extrusion.Create(rectangle.ToPolyline().ToPolylineCurve(), _payload.mesuThickness + 0.1 + _payload.tolerance, true);

            AreaMassProperties areaMassProperties = AreaMassProperties.Compute(extrusion);
            Point3d center = areaMassProperties.Centroid;

            // This test is the opposite of the finger's: the box is flipped when its centroid is
            // not inside mesu, so the hole ends up extending into mesu.
            if (_payload.mesu.IsPointInside(center, _payload.tolerance, true) == false)
            {
                PolylineCurve polylineCurve = rectangle.ToPolyline().ToPolylineCurve();
                polylineCurve.Reverse();
                extrusion = Extrusion.Create(polylineCurve, _payload.mesuThickness + 0.1 + _payload.tolerance, true);
            }

            return extrusion.ToBrep();
        }

        private List<Brep> MakeFingers(Point3d osuReferencePoint, int fingerNum, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            List<Brep> fingers = new List<Brep>();

            // Finger i starts at (2i+1) × fingerWidth along the width vector; with width 10 the
            // starts are 10, 30 and 50, leaving a finger-width gap before the first finger and
            // between neighbours.
            double shift = 0;
            for (int i = 0; i < fingerNum; i++)
            {
                if (i == 0)
                {
                    shift = fingerWidth;
                }
                else
                {
                    shift += 2 * fingerWidth;
                }
                Point3d point = osuReferencePoint + osuWidthVector * shift;
                fingers.Add(MakeFingerSupportObject(point, fingerWidth, osuDepth, osuWidthVector, osuDepthVector));
            }
            return fingers;
        }

        private List<Brep> MakeHoles(Point3d osuReferencePoint, int fingerNum, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            List<Brep> holes = new List<Brep>();

            // Same spacing as MakeFingers, so each hole lines up with one finger.
            double shift = 0;
            for (int i = 0; i < fingerNum; i++)
            {
                if (i == 0)
                {
                    shift = fingerWidth;
                }
                else
                {
                    shift += 2 * fingerWidth;
                }
                Point3d point = osuReferencePoint + osuWidthVector * shift;
                holes.Add(MakeHoleSupportObject(point, fingerWidth, osuDepth, osuWidthVector, osuDepthVector));
            }
            return holes;
        }

        public Tuple<Brep, Brep> Run()
        {
            return MakeAll();
        }

        /// <summary>
        /// Every per-surface list in the payload has to be at least as long as osuHozoSurfaces.
        /// Returns null when either boolean fails or comes back empty.
        /// </summary>
        public Tuple<Brep, Brep> MakeAll()
        {
            List<Brep> fingerList = new List<Brep>();
            List<Brep> holeList = new List<Brep>();
            // Fingers and holes for all surfaces are collected first, so each part goes through a
            // single boolean below.
            for (int i = 0; i < _payload.osuHozoSurfaces.Count; i++)
            {
                fingerList.AddRange(MakeFingers(_payload.osuReferencePointList[i], _payload.fingerNumList[i],
                    _payload.fingerWidthList[i], _payload.osuDepthList[i], _payload.osuWidthVectorList[i], _payload.osuDepthVectorList[i]));
                holeList.AddRange(MakeHoles(_payload.osuReferencePointList[i], _payload.fingerNumList[i],
                    _payload.fingerWidthList[i], _payload.osuDepthList[i], _payload.osuWidthVectorList[i], _payload.osuDepthVectorList[i]));
            }
            // osu joins the finger list so one union merges every finger onto it.
            fingerList.Add(_payload.osu);

            // Both booleans use a fixed 0.01 tolerance, independent of payload.tolerance.
            Brep[] osuUnion = Brep.CreateBooleanUnion(fingerList.ToArray(), 0.01);
            Brep[] mesuDifference = Brep.CreateBooleanDifference(new Brep[] { _payload.mesu }, holeList.ToArray(), 0.01);
            if (osuUnion == null || osuUnion.Length == 0 || mesuDifference == null || mesuDifference.Length == 0)
                return null;

            // Only the first Brep of each result is kept.
            generatedOsu = osuUnion[0];
            generatedMesu = mesuDifference[0];

            return new Tuple<Brep, Brep>(generatedOsu, generatedMesu);
        }
    }
}
