/*
 * Lays each Brep flat on a chosen face and moves it to the origin, then packs their padded 2D
 * bounding boxes onto rectangular boards of size binX by binY and moves each part, with its curves
 * and text dot, into its slot. Packing runs one board at a time with the EB-AFIT algorithm of the
 * container packing library; the boards are stacked along +Y, one board height apart. objs, crvs
 * and textDots are parallel lists, and a part's index is used as its id from the bounding boxes
 * through to the placed rectangles. The lay-flat transforms are kept per part so
 * InverseTransformObjects can map geometry back out of the flat pose, which needs Run to have been
 * called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ObnoRex.ContainerPacking;
using ObnoRex.ContainerPacking.Algorithms;
using ObnoRex.ContainerPacking.Entities;
using Rhino.FileIO;

namespace AlvoZo.Alignment
{
    internal class AlignObjects
    {
        public List<Brep> objs;
        public List<List<Curve>> crvs;
        public List<TextDot> textDots;
        /// <summary>
        /// Board size: X is the board width and Y the board height, in model units.
        /// </summary>
        Vector2d bin;
        /// <summary>
        /// Spacing added to each bounding box side before packing, so neighbouring parts keep a gap
        /// of at least this much.
        /// </summary>
        double offset;
        RhinoDoc doc;
        CancelObjectsRotation cancelObjectsRotation;

        public AlignObjects(RhinoDoc doc,List<Brep> objs, List<List<Curve>> crvs,List<TextDot> textDots, double binX,  double binY, double millDiameter, double margin = 33.65)
        {
            this.doc = doc;
            this.objs = objs;
            this.crvs = crvs;
            this.textDots = textDots;
            this.bin = new Vector2d(binX, binY);
            // Each side is padded by two mill diameters plus the margin, e.g. millDiameter 6 and
            // the default margin give 12 + 33.65 = 45.65.
            offset = millDiameter * 2 + margin;
        }

        /// <summary>
        /// Fills one board per pass of the outer loop. Each returned rectangle holds the part's
        /// board position, already shifted by half the spacing and by count board heights. count is
        /// the number of the first board, and totalSheetsCount receives the number of the last
        /// board plus one.
        /// </summary>
        private List<PackingRectangle> RectPacking(List<Box> boundingBoxes, int count, bool bakeBoundary, ref int totalSheetsCount)
        {
            List<PackingRectangle> packingRects = new List<PackingRectangle>();

            List<int> packedIndices = new List<int>();

            List<CustomBox> myCustomBoxes = new List<CustomBox>();
            for (int i = 0; i < boundingBoxes.Count; i++)
            {
                // Pairing each box with its list index keeps the link to objs through the sorting
                // below.
                CustomBox box = new CustomBox(boundingBoxes[i], i);
                myCustomBoxes.Add(box);
            }

            // Parts are visited smallest area first. The candidate list is then re-sorted largest
            // first below before packing.
            myCustomBoxes = myCustomBoxes.OrderBy(cbox => cbox.box.Area).ToList();

            while (myCustomBoxes.Count != packedIndices.Count)
            {
                List<Container> containers = new List<Container>();

                // Used to reject a single oversized part and to stop gathering candidates once
                // they cover more than one board.
                double parentContainerArea = bin.X * bin.Y;
                //container packing
                containers.Add(new Container(0, (decimal)bin.X, (decimal)bin.Y, 1));

                double itemsArea = 0;

                List<Item> items = new List<Item>();
                List<int> algorithms = new List<int>();

                algorithms.Add((int)AlgorithmType.EB_AFIT);

                List<ContainerPackingResult> packingResults = new List<ContainerPackingResult>();

                int packingResultCount = 0;

                while (packingResultCount == 0)
                {
                    // Each try lists the remaining items afresh, so an item kept from a failed
                    // try is not listed twice.
                    items.Clear();
                    itemsArea = 0;

                    for (int i = 0; i < myCustomBoxes.Count; i++)
                    {
                        int id = myCustomBoxes[i].id;

                        if (!packedIndices.Contains(id))
                        {
                            Box box = myCustomBoxes[i].box;

                            // Padded sizes, e.g. a 300 by 200 box with offset 45.65 becomes 345.65
                            // by 245.65.
                            double boxHeight = box.Y.Length + offset;
                            double boxWidth = box.X.Length + offset;

                            double boxArea = boxHeight * boxWidth;

                            // A part whose padded area exceeds the board's can never fit and is
                            // left out.
                            if (boxArea > parentContainerArea)
                                continue;
                            // Parts with a padded side longer than both sides of the board cannot
                            // fit it in either orientation and are skipped for good. They are never
                            // added to packedIndices, so the early return is how the loop ends
                            // while they remain.
                            if (boxHeight > bin.X && boxHeight > bin.Y)
                                continue;
                            if (boxWidth > bin.X && boxWidth > bin.Y)
                                continue;

                            Item item = new Item(id, (decimal)boxWidth, (decimal)boxHeight, (decimal)(0.9), 1);

                            items.Add(item);

                            itemsArea += boxArea;

                            // Candidates are gathered smallest first until their padded area just
                            // passes one board, so a pass asks the packer for roughly one board of
                            // work.
                            if (itemsArea > parentContainerArea)
                            {
                                break;
                            }
                        }
                    }

                    //we couldn't pack any item, perhaps no-packable items left
                    //so, we should break the loop
                    if (items.Count == 0)
                    {
                        totalSheetsCount = count;
                        return packingRects;
                    }

                    // Largest items go first. The retry below relies on this order when it
                    // drops items[0].
                    items = items.OrderBy(item => item.Dim1 * item.Dim2).Reverse().ToList();
                    packingResults = PackingService.Pack(containers, items, algorithms);

                    foreach (var containerResult in packingResults)
                    {
                        foreach (var algorithmResult in containerResult.AlgorithmPackingResults)
                        {
                            foreach (var packedItem in algorithmResult.PackedItems)
                            {
                                decimal itemRectX = packedItem.CoordX;
                                // The packer works in 3D; its X and Z axes serve as the board's X
                                // and Y.
                                decimal itemRectY = packedItem.CoordZ;
                                decimal itemRectLength = packedItem.PackDimZ;
                                decimal itemRectWidth = packedItem.PackDimX;
                                int itemID = packedItem.ID;

                                bool itemRotated = false;

                                // The packer reports turned items through swapped pack dimensions:
                                // if the packed X size differs from the item's width by more than
                                // 0.1, the part was rotated 90 degrees.
                                if (Math.Abs(Convert.ToDouble((packedItem.Dim1 - packedItem.PackDimX))) > 0.1)
                                {
                                    itemRotated = true;
                                }

                                // Half the spacing centres the part inside its padded footprint,
                                // and count * bin.Y lifts it onto the current board, e.g. board 2
                                // with bin.Y 1220 starts at y = 2440.
                                PackingRectangle packedRect = new PackingRectangle((double)itemRectX + offset * 0.5, (double)itemRectY + offset * 0.5 + count * bin.Y, (double)itemRectWidth, (double)itemRectLength, itemID, itemRotated);

                                packingRects.Add(packedRect);
                                packedIndices.Add(itemID);

                                packingResultCount++;
                            }
                        }
                    }

                    // When nothing packed, the largest candidate is marked as handled and dropped,
                    // and the next try lists the rest. It never gets a rectangle, so it is counted
                    // as unpacked.
                    if (packingResultCount == 0 && items.Count > 0)
                    {
                        Item item = items[0];
                        packedIndices.Add(item.ID);
                        itemsArea -= Convert.ToDouble(item.Dim1 * item.Dim2);
                        items.Remove(item);
                    }
                }

                //create boundary box
                Layer layoutLayer = doc.Layers.FindName("Layout Board");

                int layoutLayerIndex = -1;
                if (layoutLayer == null)
                    layoutLayerIndex = doc.Layers.Add("Layout Board", System.Drawing.Color.Black);
                else
                    layoutLayerIndex = layoutLayer.Index;

                ObjectAttributes boardAttributes = doc.CreateDefaultAttributes();
                boardAttributes.LayerIndex = layoutLayerIndex;

                // The outline spans the full board height for board number count, matching the Y
                // offset used for the packed rectangles above.
                NurbsCurve boundaryCrv = new Rectangle3d(Plane.WorldXY, new Interval(0, bin.X), new Interval(bin.Y * count, bin.Y * (count + 1))).ToNurbsCurve();

                if (bakeBoundary)
                    doc.Objects.AddCurve(boundaryCrv, boardAttributes);


                // Moves to the next board; the outer loop continues while any part is neither
                // placed nor dropped.
                count++;
            }

            totalSheetsCount = count;

            return packingRects;
        }

        private void AlignPackedObjects(bool bakeBoundary, ref int unpackedObjectsCount,ref int totalSheetsCount)
        {
            // Boxes come back in the same order as objs, so a rectangle's id indexes both lists.
            List<Box> boundingBoxes = TalvidorDesignToolsUtility.WrapBoundingBoxes(this.objs);

            List<PackingRectangle> packedRectangles;

            packedRectangles = RectPacking(boundingBoxes,0,bakeBoundary, ref totalSheetsCount);

            // Parts skipped as too large or dropped after a failed try have no rectangle, so this
            // difference counts them.
            unpackedObjectsCount = boundingBoxes.Count() - packedRectangles.Count();

            //put objects on its right place
            foreach(PackingRectangle rect in packedRectangles)
            {
                double x = rect.x;
                double y = rect.y;
                double width = rect.width;
                double length = rect.length;
                int id = rect.id;
                Box boundingBox = boundingBoxes[id];
                bool rotated = rect.rot;


                // The part's box corner is brought to the origin first, so rotation and the final
                // shift act on a part that starts at (0, 0).
                this.objs[id].Translate(- new Vector3d(boundingBox.GetCorners()[0]));

                // Text dots and curve lists may be shorter than objs or hold nulls, so each index
                // is checked before use.
                if(this.textDots.Count > id && this.textDots[id] !=null)
                    this.textDots[id].Translate(-new Vector3d(boundingBox.GetCorners()[0]));

                if(this.crvs.Count > id)
                {
                    foreach (Curve crv in this.crvs[id])
                        crv.Translate(- new Vector3d(boundingBox.GetCorners()[0]));
                }

                if (rotated)
                {
                    // The turned width is the packer's padded X size, which TransformObject uses
                    // to bring the turned part back to x = 0.
                    TransformObject(this.objs[id], width);

                    if (this.textDots.Count > id && this.textDots[id] != null)
                        TransformObject(this.textDots[id], width);

                    if (this.crvs.Count > id)
                    {
                        foreach (Curve crv in this.crvs[id])
                            TransformObject(crv, width);
                    }
                }

                // Last step: the packed position, which already includes the half spacing and the
                // board offset.
                var translation = new Vector3d(x, y, 0);

                this.objs[id].Translate(translation);

                if (this.textDots.Count > id && this.textDots[id] != null)
                    this.textDots[id].Translate(translation);

                if (this.crvs.Count > id)
                {
                    foreach (Curve crv in this.crvs[id])
                        crv.Translate(translation);
                }
            }
        }

        /// <summary>
        /// Rotates 90 degrees about the world origin, then shifts by w (the padded width the part
        /// takes once turned) minus the spacing. A part with its corner at the origin then starts
        /// again from x = 0. The placement adds half the spacing, as for a part not turned.
        /// </summary>
        void TransformObject(GeometryBase geo,double w)
        {
            if (geo ==  null)
                return;

            geo.Rotate(Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
            // Example: a part spanning x 0 to 300 and y 0 to 200 spans x -200 to 0 after turning;
            // with w = 245.65 and offset 45.65 the shift of 200 returns it to x 0 to 200.
            geo.Translate(new Vector3d(w - this.offset, 0, 0));
        }

        /// <summary>
        /// Relies on the state left by Run; before Run the cancelObjectsRotation field is still
        /// null.
        /// </summary>
        public void InverseTransformObjects(List<Brep> breps, List<List<Curve>> pcrvs,List<TextDot> textDots)
        {
            cancelObjectsRotation.InverseTransform(breps, pcrvs,textDots);
        }

        /// <summary>
        /// Lays every part flat first, then packs only when rectPack is set. RunPacking packs
        /// geometry that is already flat.
        /// </summary>
        public void Run(bool bakeBoundary, bool rectPack,ref int unpackedObjectsCount,ref int totalSheetsCount)
        {
            cancelObjectsRotation = new CancelObjectsRotation(this.objs, this.crvs,this.textDots ,this.doc);
            cancelObjectsRotation.Run();

            if (rectPack)
            {
                AlignPackedObjects(bakeBoundary,ref unpackedObjectsCount, ref totalSheetsCount);
            }
        }

        public void RunPacking(bool bakeBoundary, ref int unpackedObjectsCount, ref int totalSheetsCount)
        {
            AlignPackedObjects(bakeBoundary, ref unpackedObjectsCount, ref totalSheetsCount);
        }
    }

    /// <summary>
    /// One placed part: board position, padded packed size, index into the part lists, and whether
    /// it was turned.
    /// </summary>
    public class PackingRectangle
    {
        public double x, y, width, length;
        public int id;
        public bool rot;

        public PackingRectangle(double _x, double _y, double _width, double _length, int _id, bool _rot)
        {
            this.x = _x;
            this.y = _y;
            this.width = _width;
            this.length = _length;
            this.id = _id;
            this.rot = _rot;    
        }
    }

    public class CustomBox
    {
        public Box box { get; set; }
        public int id { get; set; }
        public CustomBox(Box _box, int _id)
        {
            this.box = _box;
            this.id = _id;
        }
    }


    //This cancels objects rotation left by bounding box method.
    internal class CancelObjectRotation
    {
        RhinoDoc doc;
        Brep obj;
        List<Curve> crvList;
        TextDot textDot;

        Point3d centerPoint;

        Transform orientTransform;
        Transform translateTrans;
        public Transform invertOrientTransform;

        Box origWrapBox;

        /// <summary>
        /// Curves and the text dot are optional; null values are skipped when the transform is
        /// applied.
        /// </summary>
        public CancelObjectRotation(Brep obj, List<Curve> crvs, TextDot textDot, RhinoDoc doc)
        {
            this.doc = doc;
            this.obj = obj;
            centerPoint = Point3d.Origin;
            crvList = crvs;
            this.textDot = textDot;
        }

        public Brep GetBrep()
        {
            return this.obj;
        }

        /// <summary>
        /// Tries up to five faces, passing the try number to GetBiggestSurfaceWithIndex. Each try
        /// maps that face's plane, built from its centre and the box axes, onto a plane parallel to
        /// world XY over the same centre, then moves the box corner to the origin. The first try
        /// with no side pocket that is planar against its bottom wins; if none passes, the first
        /// try is used.
        /// </summary>
        void OrientObject(bool debug = true)
        {
            int count = 0;
            bool bottomFound = false;

            Plane plane = Plane.WorldXY;
            Point3d point = new Point3d(0, 0, 0);
            Transform firstTransform = Transform.Identity;
            Transform firstTranslateTrans = Transform.Identity;
            Plane firstPlane = Plane.WorldXY;
            Point3d firstPoint = new Point3d(0, 0, 0);
            Box firstWrapBox = new Box();

            for (count = 0; count < 5; count++)
            {
                // Each try works on a copy, so the part itself is changed only once, after the
                // choice is made.
                Brep duplicate = this.obj.DuplicateBrep();

                Brep biggestSrf = TalvidorDesignToolsUtility.GetBiggestSurfaceWithIndex(duplicate, count);

                Vector3d x, y;
                TalvidorDesignToolsUtility.GetBoundingBox(duplicate, out x, out y, biggestSrf);

                Point3d center = TalvidorDesignToolsUtility.GetFaceCenter(biggestSrf);

                plane = new Plane(center, x, y);
                point = new Point3d(center.X, center.Y, 0);
                orientTransform = Transform.PlaneToPlane(plane, new Plane(point, Vector3d.XAxis, Vector3d.YAxis));

                duplicate.Transform(orientTransform);

                //Wrap all the bounding box of the object to origin.
                origWrapBox = TalvidorDesignToolsUtility.WrapBoundingBox(duplicate);
                translateTrans = Transform.Translation(-new Vector3d(origWrapBox.GetCorners()[0]));
                duplicate.Transform(translateTrans);

                // The first try is kept as the fallback.
                if (count == 0)
                {
                    firstTransform = orientTransform;
                    firstTranslateTrans = translateTrans;
                    firstPlane = plane;
                    firstPoint = point;
                    firstWrapBox = origWrapBox;
                }


                double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

                bool hasSidePocket = TalvidorDesignToolsUtility.HasSidePocketWithoutObjectRotating(duplicate, tol);



                bool isPlanar = TalvidorDesignToolsUtility.IsBrepPlanarWRTBottomSurface(duplicate);


                if (hasSidePocket == false && isPlanar)
                {
                    bottomFound = true;
                    break;
                }

            }

            if (bottomFound == false)
            {
                translateTrans = firstTranslateTrans;
                orientTransform = firstTransform;
                point = firstPoint;
                plane = firstPlane;
                origWrapBox = firstWrapBox;
            }

            // The chosen transforms are applied to the part, its curves and its text dot in the
            // same order used on the copy, so they stay aligned.
            this.obj.Transform(orientTransform);
            this.obj.Transform(translateTrans);

            if (crvList != null)
            {
                foreach (Curve crv in crvList)
                {
                    crv.Transform(orientTransform);
                    crv.Transform(translateTrans);
                }
            }

            if (this.textDot != null)
            {
                textDot.Transform(orientTransform);
                textDot.Transform(translateTrans);
            }

            // Inverse of the laying-flat step: undo the shift to the origin, then map back to the
            // face plane, with the box of the chosen try.
            invertOrientTransform = Transform.PlaneToPlane(new Plane(point, Vector3d.XAxis, Vector3d.YAxis), plane) * Transform.Translation(new Vector3d(origWrapBox.GetCorners()[0]));
        }

        public void Run()
        {
            this.OrientObject(false);
        }
    }

    /// <summary>
    /// Lays a list of parts flat one by one and keeps each part's CancelObjectRotation in the same
    /// order, so its inverse can be applied later by index.
    /// </summary>
    internal class CancelObjectsRotation
    {

        RhinoDoc doc;
        List<Brep> objects;
        List<List<Curve>> crvs;
        List<TextDot> textDots;

        List<CancelObjectRotation> cancelObjectRotations = new List<CancelObjectRotation>();

        public CancelObjectsRotation(List<Brep> objects, List<List<Curve>> crvs, List<TextDot> textDots,RhinoDoc doc)
        {
            this.objects = objects;
            this.crvs = crvs;
            this.doc = doc;
            this.textDots = textDots;
        }

        public void Run()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                Brep obj = this.objects[i];

                List<Curve> tempCrvs = null;

                //has same amount of geometry
                if (this.objects.Count == this.crvs.Count)
                    tempCrvs = this.crvs[i];

                TextDot textDot = null;

                // The same length rule pairs text dots with parts.
                if (this.objects.Count == this.textDots.Count)
                    textDot = this.textDots[i];

                CancelObjectRotation cancelObjectRotation = new CancelObjectRotation(obj, tempCrvs, textDot, doc);

                cancelObjectRotations.Add(cancelObjectRotation);

                cancelObjectRotation.Run();
            }
        }

        /// <summary>
        /// Applies each stored inverse to the item at the same index. breps needs at least as many
        /// entries as parts laid flat by Run, and curves and dots are included only when their list
        /// length matches breps.
        /// </summary>
        public void InverseTransform(List<Brep> breps,List<List<Curve>> pcrvs,List<TextDot> textDots)
        {
            for(int i = 0; i < this.cancelObjectRotations.Count; i++)
            {
                CancelObjectRotation cancelObjectRotation = this.cancelObjectRotations[i];

                Brep brep = breps[i];

                TextDot textDot = null;

                if (breps.Count == textDots.Count)
                    textDot = textDots[i];

                if(pcrvs !=null && pcrvs.Count == breps.Count)
                {
                    foreach (var crv in pcrvs[i])
                        crv.Transform(cancelObjectRotation.invertOrientTransform);
                }

                if(textDot !=null)
                    textDot.Transform(cancelObjectRotation.invertOrientTransform);

                brep.Transform(cancelObjectRotation.invertOrientTransform);
            }
        }
    }

}
