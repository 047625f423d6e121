/*
 * Grows rectangular fingers out of one solid and cuts slightly larger matching holes into a second
 * solid, working surface by surface through parallel per-surface lists indexed alike.
 * GetFingerWidthList must fill fingerWidthList before MakeAll reads it. Each width is split into
 * 2n+1 equal strips, and fingers take the odd-numbered strips. Fingers and holes start from the
 * same reference point and vectors, so they line up. MakeAll then unions the fingers into the
 * first solid and subtracts the holes from the second.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Gumball;

namespace AlvoZo.Joint
{
    public class Hozo : FingerBaseJoint
    {
        //==========
        // constructor
        //==========
        // for Rhino
        public Hozo(ObjRef osuRef, ObjRef mesuRef, double offset, double mill, RhinoDoc doc, List<int> fingerNumList, double fingerLength) : base(osuRef, mesuRef, offset, mill, doc)
        {
            this.fingerNumList = fingerNumList;
            this.fingerLength = fingerLength;
        }

        // for Rhino.Inside
        public Hozo(Brep osu, Brep mesu, double offset, double mill, double modelAbsTolerance, List<int> fingerNumList, double fingerLength) : base(osu, mesu, offset, mill, modelAbsTolerance)
        {
            this.fingerNumList = fingerNumList;
            this.fingerLength = fingerLength;
        }

        /// <summary>
        /// Splits the width into 2n+1 equal strips. For example, a width of 50 with 2 fingers gives
        /// 50/5 = 10. Widths below minimumOsuWidth return -1 and set errorCode to 4 instead.
        /// </summary>
        private double CalcHozoWidth(double osuWidth, int fingerNum)
        {
            var hozoWidth = 0.0;

            if (osuWidth >= minimumOsuWidth)
            {
                hozoWidth = osuWidth / (2 * fingerNum + 1);
            }
            else
            {
                hozoWidth = -1;
                errorCode = 4;
            }

            return hozoWidth;
        }

        /// <summary>
        /// Appends one width per surface in surface order, so fingerWidthList[i] matches surface i
        /// only when the list starts empty.
        /// </summary>
        public override void GetFingerWidthList()
        {
            for (int i = 0; i < osuHozoSurfaces.Count; i++)
            {
                fingerWidthList.Add(CalcHozoWidth(osuWidthList[i], fingerNumList[i]));
            }
        }

        private Brep MakeFingerSupportObject(Point3d point, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            // Starting 0.1 back along the normal and extruding fingerLength + 0.1 makes the finger
            // overlap the solid by 0.1, so the union fuses them and the finger sticks out by
            // fingerLength.
            var p0 = point - osuNormalVector * 0.1;

            var plane = new Plane(p0, osuWidthVector, osuDepthVector);
            var rect = new Rectangle3d(plane, fingerWidth, osuDepth);
            var extrusion = Extrusion.Create(rect.ToPolyline().ToPolylineCurve(), fingerLength + 0.1, true);

            var refPoint = AreaMassProperties.Compute(extrusion).Centroid;
            // A centroid inside the solid means the extrusion went inward. Reversing the profile
            // flips the extrusion direction so the finger points outward.
            if (osu.IsPointInside(refPoint, tolerance, true))
            {
                var polyline = rect.ToPolyline().ToPolylineCurve();
                polyline.Reverse();

                extrusion = Extrusion.Create(polyline, fingerLength + 0.1, true);
            }

            return extrusion.ToBrep();
        }

        private Brep MakeHoleSupportObject(Point3d point, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            // Shifting the corner back by offset along both axes and widening by 2 * offset leaves
            // clearance on every side. For example, a finger width of 10 with offset 0.2 gives a
            // hole 10.4 wide. The extra tolerance in length makes the hole a little deeper than
            // the finger.
            var p0 = point - osuWidthVector * offset - osuDepthVector * offset;
            p0 = p0 - osuNormalVector * 0.1;

            var plane = new Plane(p0, osuWidthVector, osuDepthVector);
            var rect = new Rectangle3d(plane, fingerWidth + 2.0 * offset, osuDepth + 2 * offset);
            var extrusion = Extrusion.Create(rect.ToPolyline().ToPolylineCurve(), fingerLength + 0.1 + tolerance, true);

            var refPoint = AreaMassProperties.Compute(extrusion).Centroid;
            // The hole must extend into the second solid. If its centroid falls outside, the
            // profile is reversed to extrude the other way.
            if (!mesu.IsPointInside(refPoint, tolerance, true))
            {
                var polyline = rect.ToPolyline().ToPolylineCurve();
                polyline.Reverse();

                extrusion = Extrusion.Create(polyline, fingerLength + 0.1 + tolerance, true);
            }

            return extrusion.ToBrep();
        }

        private List<Brep> MakeFingers(Point3d osuReferencePoint, int fingerNum, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            var fingers = new List<Brep>();
            var length = 0.0;
            // Finger corners sit at w, 3w, 5w, and so on along the width. With w = 10 and two
            // fingers, the fingers cover 10–20 and 30–40 of a 50-wide face, leaving three equal
            // gaps.
            for (int i = 0; i < fingerNum; i++)
            {
                if (i == 0)
                {
                    length = fingerWidth;
                }
                else
                {
                    length += 2.0 * fingerWidth;
                }
                var point = osuReferencePoint + osuWidthVector * length;
                fingers.Add(MakeFingerSupportObject(point, fingerWidth, osuDepth, osuWidthVector, osuDepthVector));
            }

            return fingers;
        }

        private List<Brep> MakeHoles(Point3d osuReferencePoint, int fingerNum, double fingerWidth, double osuDepth, Vector3d osuWidthVector, Vector3d osuDepthVector)
        {
            var holes = new List<Brep>();
            var length = 0.0;
            for (int i = 0; i < fingerNum; i++)
            {
                if (i == 0)
                {
                    length = fingerWidth;
                }
                else
                {
                    length += 2.0 * fingerWidth;
                }
                var point = osuReferencePoint + osuWidthVector * length;
                holes.Add(MakeHoleSupportObject(point, fingerWidth, osuDepth, osuWidthVector, osuDepthVector));
            }

            return holes;
        }

        public override bool MakeAll()
        {
            var fingerSupports = new List<Brep>();
            var holeSupports = new List<Brep>();

            for (int i = 0; i < osuHozoSurfaces.Count; i++)
            {
                // Surfaces with zero fingers get neither fingers nor holes.
                if(fingerNumList[i] > 0)
                {
                    fingerSupports.AddRange(MakeFingers(osuReferencePointList[i], fingerNumList[i], fingerWidthList[i], osuDepthList[i], osuWidthVectorList[i], osuDepthVectorList[i]));
                    holeSupports.AddRange(MakeHoles(osuReferencePointList[i], fingerNumList[i], fingerWidthList[i], osuDepthList[i], osuWidthVectorList[i], osuDepthVectorList[i]));
                }
            }

            if (fingerSupports != null && fingerSupports.Count > 0)
            {
                // The original solid joins the union input so the fingers fuse onto it.
                fingerSupports.Add(osu);

                var unionedOsu = Brep.CreateBooleanUnion(fingerSupports.ToArray(), 0.01);
                var trimmedMesu = Brep.CreateBooleanDifference(new Brep[] { mesu }, holeSupports.ToArray(), 1e-3);
                // When either boolean fails, neither part is changed.
                if (unionedOsu == null || unionedOsu.Length == 0 || trimmedMesu == null || trimmedMesu.Length == 0)
                    return false;
                // Only the first boolean result is kept. Merging coplanar faces removes the seams
                // the union leaves between the fingers and the base.
                unionedOsu[0].MergeCoplanarFaces(tolerance);

                // With no document, as in the Rhino.Inside constructor, results are only stored in
                // generatedOsu and generatedMesu.
                if(doc != null)
                    doc.Objects.Replace(osuRef, unionedOsu[0]);
                generatedOsu = unionedOsu[0];

                trimmedMesu[0].MergeCoplanarFaces(tolerance);

                if (doc != null)
                    doc.Objects.Replace(mesuRef, trimmedMesu[0]);
                generatedMesu = trimmedMesu[0];

                if(doc != null)
                    doc.Views.Redraw();
            }
            // This is also reached when no surface had fingers, in which case neither solid was
            // changed.
            return true;
        }
    }
}
