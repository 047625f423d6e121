/*
 * Turns a Rhino brep into flat cutting regions whose corners get round relief cuts sized to a
 * milling tool. For a part with height, it also turns them into solid tool bodies. GetFabFillet
 * drives the flow. For non-2D input, GetBottomSurface picks the lowest non-vertical faces as the
 * base and records the higher faces. GetFilletSurfaces then flattens the base outline into point
 * loops, tags each loop as outer or inner, picks the corners that need relief, and cuts or adds
 * tool-sized polygons there. GetIntersection extrudes the regions upward and subtracts relieved,
 * extruded copies of each pocket level, using the lists that GetBottomSurface filled.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoZo
{

    /// <summary>
    /// Holds one job's input and tool settings. CheckMaterialHeight may raise mill, and
    /// GetFabFillet replaces surface with the base faces, so a second GetFabFillet call on the same
    /// instance starts from that changed state.
    /// </summary>
    class FabFillet
    {
        /// <summary>
        /// Copy taken before any merging. Its bounding box gives the part height, and it is the
        /// result when the solid step yields null.
        /// </summary>
        public Brep originalSrf;
        /// <summary>
        /// The brep the caller passed, not a copy. MergeCoplanarFaces changes it in place, and in
        /// 3D mode it is then replaced by the joined base faces.
        /// </summary>
        public Brep surface;
        /// <summary>
        /// Tool diameter in model units. Relief circles use half of it plus 0.01 as their radius.
        /// </summary>
        public double mill;
        /// <summary>
        /// Number of sides of the polygon inscribed in each relief circle.
        /// </summary>
        public int segments;
        /// <summary>
        /// Chooses where relief circle centres go. NONE returns the merged input unchanged, and
        /// types ordered after SHEETMETAL add 0.01 to the tool diameter.
        /// </summary>
        public FilletType filletType;
        /// <summary>
        /// When true, the height steps are skipped and only flat relieved regions built from the
        /// input's outline are returned.
        /// </summary>
        public bool is2D;
        public RhinoDoc doc;
        /// <summary>
        /// Joined faces whose centroid lies strictly between the part's lowest and highest Z,
        /// filled by GetBottomSurface. Each one gets its own relieved cutter in GetIntersection.
        /// </summary>
        List<Brep> pocketTops = new List<Brep>();
        /// <summary>
        /// Joined faces at the highest Z plus the in-between ones. GetIntersection moves them down
        /// to Z=0 in place and uses them to tell which pocket corners border a lower level.
        /// </summary>
        List<Brep> allTops = new List<Brep>();
        public bool toContinue = true;
        /// <summary>
        /// Used only for the first coplanar merge; later steps use the document tolerance or fixed
        /// values.
        /// </summary>
        public double tolerance = 0.01;
        /// <summary>
        /// Only originalSrf is duplicated; every other argument is kept as given.
        /// </summary>
        public FabFillet(Brep _surface, double _mill, int _segments, FilletType _filletType, RhinoDoc _doc, bool _is2D)
        {
            originalSrf = _surface.DuplicateBrep();
            surface = _surface;
            mill = _mill;
            segments = _segments;
            filletType = _filletType;
            is2D = _is2D;
            doc = _doc;
        }

        /// <summary>
        /// Returns flat relieved regions in 2D mode, or joined solid tool bodies in 3D mode.
        /// </summary>
        public List<Brep> GetFabFillet()
        {
            surface.MergeCoplanarFaces(tolerance);
            if (filletType == FilletType.NONE)
            {
                return new List<Brep>() { surface };
            }
            // get bottom surface
            if(!is2D)
            {
                // Runs before any fillet pass so every relief circle below uses the possibly
                // raised tool diameter.
                CheckMaterialHeight();
                // Besides returning the base faces, this fills pocketTops and allTops, which
                // GetIntersection reads.
                surface = GetBottomSurface(surface);
            }
            
            // With allInside false, each corner is judged by its loop's own winding and
            // outer/inner tag, not by neighbouring levels.
            Brep[] srfs = GetFilletSurfaces(surface, false);
            // 切削ツールを作る
            Curve[] ecrvs = surface.DuplicateNakedEdgeCurves(true, true);
            // The joined base outline is handed to the pocket pass so that pocket corners lying on
            // it get no relief.
            ecrvs = Curve.JoinCurves(ecrvs);
            // 切削する
            if (!is2D)
            {
                Brep[] breps = GetIntersection(srfs, ecrvs);
                if (breps != null)
                {
                    srfs = breps;
                }
                else
                {
                    // A null solid result falls back to the unmerged copy of the input.
                    srfs = new Brep[] { originalSrf };
                }
            }
            // get fillet
            return srfs.ToList();
        }

        /// <summary>
        /// Flattens a brep's boundary loops, picks relief corners and builds planar regions from
        /// the edited loops. When guideSrfs is given, each loop point gets an order flag. The flag
        /// is false when the point lies within 0.01 in XY of a guide piece sitting more than 0.01
        /// below curHeight, and true otherwise. With allInside, these flags replace the loop
        /// winding in the corner test, so an allInside call needs guideSrfs or ordersList stays
        /// empty.
        /// </summary>
        Brep[] GetFilletSurfaces(Brep srf, bool allInside, Curve[] extCrvs = null, List<Brep> guideSrfs = null, List<double> guideSrfHeights = null, double curHeight = 0.0)
        {
            double realMill = mill;
            // The comparison uses the enum's declared order, so every type declared after
            // SHEETMETAL gets the extra 0.01.
            if(filletType > FilletType.SHEETMETAL)
            {
                realMill = mill + 0.01;
            }
            List<PolylineCurve> outerAndInnerCurves = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(srf, true, true);
            List<int> inexList = new List<int>();
            // Outer loop is tagged 0 and inner loops 1. The list comes back empty when the
            // largest-extent loop and the largest-area loop differ; GetFilletPosition then returns
            // no loops, so no region is edited.
            inexList = SortCurveInEx(outerAndInnerCurves);
            List<List<Point3d>> pointsList = Polyline2Points(outerAndInnerCurves);
            List<FilletType> filletTypes = new List<FilletType>();

            for (int i = 0; i < inexList.Count; i++)
            {
                FilletType ft = filletType;
                // An inner loop that the utility reports as a groove switches to type S, which
                // offsets along the shorter edge.
                if (inexList[i] == 1 && TalvidorDesignToolsUtility.IsGrooving(pointsList[i]))
                {
                    ft = FilletType.S;
                }
                filletTypes.Add(ft);
            }

            List<List<bool>> ordersList = new List<List<bool>>();
            if (guideSrfs != null)
            {
                for (int i = 0; i < pointsList.Count; i++)
                {
                    List<bool> orderListItem = new List<bool>();
                    for (int j = 0; j < pointsList[i].Count; j++)
                    {
                        Point3d pt = pointsList[i][j];
                        // Guide pieces were moved to Z=0 in GetIntersection, so this is a pure XY
                        // proximity test.
                        Point3d flatPt = new Point3d(pt.X, pt.Y, 0);
                        bool order = true;
                        for (int m = 0; m < guideSrfs.Count; m++)
                        {
                            // Example: pocket at height 20 and a touching guide at 15 give 15 - 20
                            // = -5 < -0.01, so the order is false. A guide at 20 gives 0, so the
                            // order stays true.
                            if (guideSrfs[m].ClosestPoint(flatPt).DistanceTo(flatPt) < 0.01 && guideSrfHeights[m] - curHeight < -0.01)
                            {
                                order = false;
                            }
                        }
                        orderListItem.Add(order);
                    }
                    ordersList.Add(orderListItem);
                }
            }
            List <List<bool>> cutsList = new List<List<bool>>();
            List<List<int>> filletPosition = GetFilletPosition(pointsList, inexList, allInside, extCrvs, ordersList, out cutsList);
            // Passes realMill rather than the field, so the circles include the possible 0.01
            // increase.
            return MakeSurfaceWithFillet(pointsList, filletPosition, realMill, segments, filletTypes, inexList, allInside, ordersList);
        }

        /// <summary>
        /// Example: a part 30 units tall sets mill to 12.7 whatever it was before; a height of 25
        /// or less leaves mill unchanged.
        /// </summary>
        void CheckMaterialHeight()
        {
            originalSrf.GetBoundingBox(Plane.WorldXY, out Box bbox);
            if(bbox.Z.Length > 25)
            {
                mill = 12.7;
            }
        }
        /// <summary>
        /// Builds one tool solid per fillet region by extruding it up the part's height. If pocket
        /// levels exist, it subtracts a relieved cutter for each pocket, raised to the pocket's
        /// height. Depends on pocketTops and allTops from GetBottomSurface.
        /// </summary>
        Brep[] GetIntersection(Brep[] baseBreps, Curve[] ecrvs)
        {
            List<Brep> breps = new List<Brep>();
            Vector3d dV = new Vector3d(0, 0, 1);
            originalSrf.GetBoundingBox(Plane.WorldXY, out Box bbox); 
            double depth = bbox.Z.Length;
            // Upward extrusion vector whose length equals the part height.
            dV = dV * depth; 
            foreach (Brep baseBrep in baseBreps)
            {
                List<Brep> solidToolBreps = TalvidorDesignToolsUtility.CreateSolidExtrusion(baseBrep, dV, depth); 
                breps.AddRange(solidToolBreps);
            }
            // Joins the extruded pieces where their faces meet within the document tolerance.
            Brep[] solidToolsTogether = Brep.JoinBreps(breps.ToArray(), doc.ModelAbsoluteTolerance);
            if (pocketTops.Count > 0)
            {
                List<Brep> allSrfs = new List<Brep>();
                List<double> heights = new List<double>();
                List<Brep> closeGeos = new List<Brep>();
                List<double> heightsForCloseGeos = new List<double>();
                // Moves each piece down to Z=0 in place and stores its former height at the same
                // index, so pieces can be compared in XY while still knowing which are lower.
                foreach (Brep allTop in allTops)
                {
                    // Height is read from the point at parameter (0.5, 0.5) of the piece's first
                    // surface.
                    double curHeight = allTop.Surfaces[0].PointAt(0.5, 0.5).Z;
                    allTop.Translate(new Vector3d(0, 0, 0 - curHeight));
                    closeGeos.Add(allTop);
                    heightsForCloseGeos.Add(curHeight);
                }
                foreach (Brep top in pocketTops)
                {
                    double curHeight = top.Surfaces[0].PointAt(0.5, 0.5).Z;
                    // allInside true treats every loop as inner and takes the winding from the
                    // order flags; ecrvs keeps corners on the base outline unrelieved.
                    Brep[] topSrfs = GetFilletSurfaces(top, true, ecrvs, closeGeos, heightsForCloseGeos, curHeight);
                    if (topSrfs != null)
                    {
                        allSrfs.AddRange(topSrfs.ToList());
                        // One height per returned region keeps heights index-aligned with allSrfs.
                        for (int i = 0; i < topSrfs.Length; i++)
                        {
                            heights.Add(curHeight);
                        }
                    }
                }
                List<Brep> pocketCutters = new List<Brep>();
                for (int i = 0; i < allSrfs.Count; i++)
                {
                    Brep brep = allSrfs[i];
                    double height = heights[i];
                    // Regions come back flattened at Z=0, so each is lifted to its pocket's height
                    // before extrusion.
                    brep.Translate(new Vector3d(0, 0, height));
                    // Twice the part height, so a cutter starting anywhere between the lowest and
                    // highest Z reaches past the top.
                    List<Brep> cutBrep = TalvidorDesignToolsUtility.CreateSolidExtrusion(brep, Vector3d.ZAxis, depth * 2);
                    pocketCutters.AddRange(cutBrep);
                }
                Brep[] cutBreps = Brep.JoinBreps(pocketCutters.ToArray(), doc.ModelAbsoluteTolerance);
                if(cutBreps != null)
                {
                    // Subtracts the pocket cutters from the tool bodies with a 0.1 tolerance,
                    // keeping manifold results only.
                    solidToolsTogether = Brep.CreateBooleanDifference(solidToolsTogether, cutBreps, 0.1, true);
                }
            }

            return solidToolsTogether;


        }
        /// <summary>
        /// Considers only faces that are not near vertical, meaning |normal·Z| &gt; 0.1 at the
        /// surface mid-parameter. Each is sorted by centroid Z against the original's bounding box,
        /// within 0.1. Faces at the minimum are joined and returned. Faces at the maximum go to
        /// allTops. Faces in between go to both allTops and pocketTops. Each list is replaced only
        /// when it receives faces.
        /// </summary>
        public Brep GetBottomSurface(Brep brep)
        {
            originalSrf.GetBoundingBox(Plane.WorldXY, out Box bbox);
            brep.MergeCoplanarFaces(doc.ModelAbsoluteTolerance);
            List<Brep> topBreps = new List<Brep>();
            List<Brep> cutBreps = new List<Brep>();
            List<Brep> inPockets = new List<Brep>();

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                // DuplicateFace may return null, so ToBrep serves as the fallback copy.
                Brep cBrep = brep.Faces[i].DuplicateFace(false);
                if (cBrep == null)
                {
                    cBrep = brep.Faces[i].ToBrep();
                }
                if (Math.Abs(Vector3d.Multiply(cBrep.Surfaces[0].NormalAt(0.5, 0.5), Vector3d.ZAxis)) > 0.1)
                {
                    AreaMassProperties amv = AreaMassProperties.Compute(cBrep);
                    if (Math.Abs(bbox.Z.Min - amv.Centroid.Z) < 0.1)
                    {
                        topBreps.Add(cBrep);
                    }
                    else if (Math.Abs(bbox.Z.Max - amv.Centroid.Z) < 0.1) 
                    {
                        cutBreps.Add(cBrep);
                    }
                    else
                    {
                        cutBreps.Add(cBrep);
                        inPockets.Add(cBrep);
                    }
                }
            }

            // Only the first joined piece is returned; any further disjoint base pieces are
            // dropped.
            Brep returnBrep = Brep.JoinBreps(topBreps, 0.01)[0];

            if (inPockets.Count > 0)
            {
                this.pocketTops = Brep.JoinBreps(inPockets, 0.01).ToList();
            }
            if (cutBreps.Count > 0)
            {
                this.allTops = Brep.JoinBreps(cutBreps, 0.01).ToList();
            }

            return returnBrep;
        }

        /// <summary>
        /// Joins the naked edges into loops and converts each loop to a polyline. The tolerance and
        /// angle tolerance are 0.01, and segment lengths stay between 0.1 and 10000.
        /// </summary>
        public List<PolylineCurve> Surface2Polylines(Brep brep)
        {
            // 境界線を取得する
            Curve[] ecrvs = brep.DuplicateNakedEdgeCurves(true, true);
            // polyline curveにコンバートする
            ecrvs = Curve.JoinCurves(ecrvs);
            List<PolylineCurve> edgesList = new List<PolylineCurve>();
            foreach (var ecv in ecrvs)
            {
                edgesList.Add(ecv.ToPolyline(0.01, 0.01, 0.1, 10000));
            }
            return edgesList;
        }

        // flatten and deduplicated
        public List<List<Point3d>> Polyline2Points(List<PolylineCurve> edgesList)
        {
            // Each loop is flattened to Z=0 first. A point is then dropped when the direction from
            // the last kept point matches the direction to the next raw point. Example:
            // (0,0),(1,0),(2,0),(2,1) drops (1,0) and keeps (2,0).
            List<List<Point3d>> polyPts = new List<List<Point3d>>();
            foreach (var ecv in edgesList)
            {
                List<Point3d> flatPts = new List<Point3d>();
                List<Point3d> loopPts = ecv.ToPolyline().ToList(); 
                foreach (Point3d pt in loopPts)
                {
                    flatPts.Add(new Point3d(pt.X, pt.Y, 0));
                }
                polyPts.Add(flatPts);
            }

            List<List<Point3d>> deduplicatedPolyPts = new List<List<Point3d>>();
            foreach (List<Point3d> plPts in polyPts)
            {
                List<Point3d> newPlPts = new List<Point3d>();
                // First and last points are always kept, so a closed loop still ends on its start
                // point even if that point is collinear.
                newPlPts.Add(plPts[0]);
                for (int i = 1; i < plPts.Count - 1; i++)
                {
                    Point3d lastKeptPt = newPlPts[newPlPts.Count - 1];
                    Point3d pt = plPts[i];
                    Point3d nextPt = plPts[i + 1];
                    // Measured from the last kept point rather than the previous raw point, so a
                    // whole collinear run collapses to its two ends.
                    Vector3d vector1 = new Vector3d(pt - lastKeptPt);
                    Vector3d vector2 = new Vector3d(nextPt - pt);
                    vector1.Unitize();
                    vector2.Unitize();
                    if (!(sameVector(vector1, vector2)))
                    {
                        newPlPts.Add(pt);
                    }
                }
                newPlPts.Add(plPts[plPts.Count - 1]);
                deduplicatedPolyPts.Add(newPlPts);
            }

            return deduplicatedPolyPts;
        }

        /// <summary>
        /// Treats unit vectors as equal when every component differs by at most 0.001. (1,0,0)
        /// against (0.9995,0.03,0) differs by 0.03 in Y, so they are not equal.
        /// </summary>
        bool sameVector(Vector3d vec1, Vector3d vec2)
        {
            bool sameV = false;
            double thresh = 0.001;
            if (Math.Abs(vec1[0] - vec2[0]) <= thresh && Math.Abs(vec1[1] - vec2[1]) <= thresh && Math.Abs(vec1[2] - vec2[2]) <= thresh)
            {
                sameV = true;
            }
            return sameV;
        }

        /// <summary>
        /// For each loop, measures its bounding-box X width plus Y width and its area projected on
        /// world XY. If one index is largest on both measures, that loop is tagged 0 and every
        /// other loop 1; otherwise the result is empty. Ties keep the first index, and a loop whose
        /// area can't be computed never wins the area maximum.
        /// </summary>
        public List<int> SortCurveInEx(List<PolylineCurve> edgesList)
        {
            List<int> IEList = new List<int>();
            // get the outer ring of the edgesList
            List<double> diagList = new List<double>();
            List<double> areaList = new List<double>();
            List<double> boundingKList = new List<double>();
            int maxDiagPosition = -1;
            int maxAreaPosition = -1;
            Double maxDiag = -1;
            Double maxArea = -1;
            int i = 0;
            // the plane
            Point3d ptZero = new Point3d(0, 0, 0);
            Vector3d vecZ = new Vector3d(0, 0, 1);
            Plane pln = new Plane(ptZero, vecZ);

            foreach (var edge in edgesList)
            {
                BoundingBox bbox = edge.GetBoundingBox(false);
                // These corners differ from p000 only in X or only in Y, so the two lengths are
                // the box width and depth. Their sum is half the box perimeter: a 10 by 4 box
                // gives 14.
                Point3d p000 = bbox.Corner(true, true, true);
                Point3d p001 = bbox.Corner(false, true, true);
                Point3d p010 = bbox.Corner(true, false, true);
                List<double> lens = new List<double>() { p000.DistanceTo(p001), p000.DistanceTo(p010)};
                double diagA = lens[0] + lens[1];
                if (diagA > maxDiag)
                {
                    maxDiag = diagA;
                    maxDiagPosition = i;
                }
                boundingKList.Add(diagA);
                Curve prj = Curve.ProjectToPlane(edge, pln);
                AreaMassProperties areaCalculated = AreaMassProperties.Compute(prj);
                if (areaCalculated != null)
                {
                    double area = areaCalculated.Area;
                    if (area > maxArea)
                    {
                        maxArea = area;
                        maxAreaPosition = i;
                    }
                    areaList.Add(area);
                }
                i++;
            }

            if (maxDiagPosition == maxAreaPosition)
            {
                for (int n = 0; n < edgesList.Count; n++)
                {
                    if (n == maxDiagPosition)
                    {
                        IEList.Add(0); // outer
                    }
                    else
                    {
                        IEList.Add(1); // inner
                    }
                }
            }

            return IEList;
        }

        /// <summary>
        /// Unsigned angle in degrees, 0 to 180, between the XY parts of the vectors, from the acos
        /// of their normalised dot product. Example: (1,0) and (0,1) give 90.
        /// </summary>
        private double CheckAngle(Vector3d aVec, Vector3d bVec)
        {
            double aMag = Math.Sqrt(Math.Pow(aVec[0], 2) + Math.Pow(aVec[1], 2));
            double bMag = Math.Sqrt(Math.Pow(bVec[0], 2) + Math.Pow(bVec[1], 2));
            double dotAB = DotProduct(aVec, bVec);
            double angle = Math.Acos(dotAB / (aMag * bMag)) / Math.PI * 180;
            return angle;
        }

        private double DotProduct(Vector3d aVec, Vector3d bVec)
        {
            return aVec[0] * bVec[0] + aVec[1] * bVec[1];
        }

        /// <summary>
        /// Z part of the 2D cross product. It is positive when bVec turns left of aVec: (1,0) then
        /// (0,1) gives 1.
        /// </summary>
        private double CrossProduct(Vector3d aVec, Vector3d bVec)
        {
            return aVec[0] * bVec[1] - aVec[1] * bVec[0];
        }

        /// <summary>
        /// Incoming and outgoing edge at pt1, used for the turn direction.
        /// </summary>
        private Vector3d[] Pt2VecFlow(Point3d pt0, Point3d pt1, Point3d pt2)
        {
            Vector3d vecA = new Vector3d(pt1[0] - pt0[0], pt1[1] - pt0[1], 0);
            Vector3d vecB = new Vector3d(pt2[0] - pt1[0], pt2[1] - pt1[1], 0);
            return new Vector3d[] { vecA, vecB };
        }

        /// <summary>
        /// Both vectors start at pt0. Callers pass the corner first, so the angle between them is
        /// the corner's opening angle.
        /// </summary>
        private Vector3d[] Pt2VecAngle(Point3d pt0, Point3d pt1, Point3d pt2)
        {
            Vector3d vecA = new Vector3d(pt1[0] - pt0[0], pt1[1] - pt0[1], 0);
            Vector3d vecB = new Vector3d(pt2[0] - pt0[0], pt2[1] - pt0[1], 0);
            return new Vector3d[] { vecA, vecB };
        }

        /// <summary>
        /// Shoelace-style sum of (x2-x1)(y2+y1); the closing edge counts because the loop repeats
        /// its start point. A positive sum returns -1 (clockwise), otherwise 1. Example: unit
        /// square (0,0),(1,0),(1,1),(0,1),(0,0) sums to -2, so it returns 1.
        /// </summary>
        private int IsClockwise(List<Point3d> ptList)
        {
            double area = 0;
            for (int i = 0; i < ptList.Count - 1; i++)
            {
                Point3d curPt = ptList[i];
                Point3d nextPt = ptList[i + 1];
                double subArea = (nextPt.X - curPt.X) * (nextPt.Y + curPt.Y);
                area += subArea;
            }
            int clockwise = 0;
            if (area > 0)
            {
                clockwise = -1; // clockwise = true
            }
            else
            {
                clockwise = 1;
            }
            return clockwise;
        }

        /// <summary>
        /// Per loop, returns the indices of corners needing relief and, in cutsList, whether each
        /// of them turns left. Returns empty lists if the counts differ. A loop no longer than
        /// mill·π gets no relief. Only corners with an opening angle strictly between 30 and
        /// angleThresh are tested, so a 90° corner qualifies and a 170° one doesn't.
        /// </summary>
        private List<List<int>> GetFilletPosition(List<List<Point3d>> pointsList, List<int> inexList, bool allInside, Curve[] extCrvs, List<List<bool>> ordersList, out List<List<bool>> cutsList, double angleThresh = 150)
        {
            List<List<int>> filleterPositions = new List<List<int>>();
            cutsList = new List<List<bool>>();
            if (pointsList.Count != inexList.Count)
            {
                return filleterPositions;
            }

            for (int i = 0; i < pointsList.Count; i++)
            {
                List<int> filleterPosition = new List<int>();
                List<bool> filleterCut = new List<bool>();
                int inex = inexList[i];
                if (allInside)
                {
                    inex = 1;
                }
                int clw = IsClockwise(pointsList[i]);
                // if the curve is too small, skip
                double length = new PolylineCurve(pointsList[i]).GetLength();
                if (length > mill * Math.PI)
                {
                    // Stops before the last point because it repeats the first.
                    for (int j = 0; j < pointsList[i].Count - 1; j++)
                    {
                        Point3d curPt = pointsList[i][j];
                        bool allowToAdd = true;
                        // Corners within 0.1 of the base outline are left unrelieved.
                        if (allInside && extCrvs != null)
                        {
                            foreach (Curve crv in extCrvs)
                            {
                                crv.ClosestPoint(curPt, out double para);
                                Point3d cpt = crv.PointAt(para);
                                if (curPt.DistanceTo(cpt) < 0.1)
                                {
                                    allowToAdd = false;
                                    break;
                                }
                            }
                        }
                        if (allowToAdd)
                        {
                            Vector3d[] vecAs = { new Vector3d(), new Vector3d() };
                            Vector3d[] vecBs = { new Vector3d(), new Vector3d() };
                            if (j == 0)
                            {
                                // At index 0, the previous point is Count-2, since Count-1 repeats
                                // index 0.
                                vecAs = Pt2VecFlow(pointsList[i][pointsList[i].Count - 2], pointsList[i][0], pointsList[i][1]);
                                vecBs = Pt2VecAngle(pointsList[i][0], pointsList[i][pointsList[i].Count - 2], pointsList[i][1]);
                            }
                            else if (j == pointsList[i].Count - 1)
                            {
                                vecAs = Pt2VecFlow(pointsList[i][pointsList[i].Count - 2], pointsList[i][0], pointsList[i][1]);
                                vecBs = Pt2VecAngle(pointsList[i][0], pointsList[i][pointsList[i].Count - 2], pointsList[i][1]);
                            }
                            else if (j > 0 && j != pointsList[i].Count - 1)
                            {
                                vecAs = Pt2VecFlow(pointsList[i][j - 1], pointsList[i][j], pointsList[i][j + 1]);
                                vecBs = Pt2VecAngle(pointsList[i][j], pointsList[i][j - 1], pointsList[i][j + 1]);
                            }
                            // find if turning to left or not
                            double cp = CrossProduct(vecAs[0], vecAs[1]);

                            // based on the direction, decide cut direction
                            if (allInside)
                            {
                                // With allInside, winding comes from the point's order flag: true
                                // counts as counter-clockwise and false as clockwise.
                                if (ordersList[i][j])
                                {
                                    clw = 1;
                                }
                                else
                                {
                                    clw = -1;
                                }
                            }
                            bool needsRelief = false;
                            double angle = CheckAngle(vecBs[0], vecBs[1]);
                            // A positive cp means a left turn. On a counter-clockwise loop, left
                            // turns are relieved on inner loops (1 or 2) and right turns on outer
                            // loops (0). On a clockwise loop, left turns are relieved on outer
                            // loops and right turns on inner loops. Example: a counter-clockwise
                            // outer square turns left at every corner, so it gets no relief, but
                            // an inward notch turns right and is relieved.
                            if (30 < angle && angle < angleThresh)
                            {
                                if (clw > 0)
                                {
                                    if (cp > 0)
                                    {
                                        if (inex == 1 || inex == 2)
                                            needsRelief = true;
                                        else
                                            needsRelief = false;
                                    }
                                    else if (cp < 0)
                                    {
                                        if (inex == 0)
                                            needsRelief = true;
                                        else
                                            needsRelief = false;
                                    }
                                    else
                                    {
                                        needsRelief = false;
                                    }
                                }
                                else if (clw < 0)
                                {
                                    if (cp > 0)
                                    {
                                        if (inex == 0)
                                            needsRelief = true;
                                        else
                                            needsRelief = false;
                                    }
                                    else if (cp < 0)
                                    {
                                        if (inex == 1)
                                            needsRelief = true;
                                        else
                                            needsRelief = false;
                                    }
                                    else
                                    {
                                        needsRelief = false;
                                    }
                                }
                                else if (clw == 0)
                                {
                                    needsRelief = false;
                                }

                                if (needsRelief)
                                {
                                    filleterPosition.Add(j);
                                    // The cut flag records the turn direction of each relieved
                                    // corner, in the same order as its index.
                                    if (cp > 0)
                                    {
                                        filleterCut.Add(true);
                                    }
                                    else
                                    {
                                        filleterCut.Add(false);
                                    }
                                }
                            }
                        }
                    }
                }
                filleterPositions.Add(filleterPosition);
                cutsList.Add(filleterCut);
            }
            return filleterPositions;
        }


        // alpha version using circle
        private Brep[] MakeSurfaceWithFillet(List<List<Point3d>> pointsList, List<List<int>> filletPosition, double mill, int segments, List<FilletType> filletTypes, List<int> inexList, bool allInside, List<List<bool>> ordersList)
        {
            double delta = Math.PI * 2.0 / segments;
            // For each loop, flattens and closes it. For each relief index, the fillet type gives
            // a circle centre, and a polygon inscribed in a circle of radius mill/2 + 0.01 is
            // merged into the loop. Normally it is subtracted from an outer loop and added to an
            // inner loop; with allInside these roles swap. Each boolean keeps only its first
            // result curve, and all loops go into one CreatePlanarBreps call at the end.
            List<Curve> curves = new List<Curve>();
            for (int i = 0; i < filletPosition.Count; i++)
            {
                FilletType ft = filletTypes[i];
                PolylineCurve polylineCurve = new PolylineCurve(pointsList[i]);
                // Projects onto world XY; when a polyline can be read back from the projection, it
                // replaces the original curve.
                Curve flatCrv = Curve.ProjectToPlane(polylineCurve, Plane.WorldXY);
                flatCrv.TryGetPolyline(out Polyline flatPl);
                if (flatPl != null)
                {
                    polylineCurve = flatPl.ToPolylineCurve();
                }
                // Closes the curve when its ends are within 0.001.
                polylineCurve.MakeClosed(0.001);
                Brep.CreatePlanarBreps(polylineCurve, 0.01);
                if (filletPosition[i].Count == 0)
                {
                    // no fillet
                    curves.Add(polylineCurve);
                }
                else if (filletPosition[i].Count > 0)
                {
                    Curve editCurve = polylineCurve;

                    for (int j = 0; j < filletPosition[i].Count; j++)
                    {
                        Vector3d dogbonePt = new Vector3d();
                        int pt_index = filletPosition[i][j];
                        if (ft == FilletType.A)
                        {
                            dogbonePt = tboneA(i, pt_index, pointsList, mill);
                        }
                        else if (ft == FilletType.B)
                        {
                            dogbonePt = tboneB(i, pt_index, pointsList, mill);
                        }
                        else if (ft == FilletType.H)
                        {
                            dogbonePt = tboneH(i, pt_index, pointsList, mill);
                        }
                        else if (ft == FilletType.I)
                        {
                            dogbonePt = tboneI(i, pt_index, pointsList, mill);
                        }
                        else if (ft == FilletType.S)
                        {
                            dogbonePt = tboneS(i, pt_index, pointsList, mill);
                        }
                        else
                        {
                            // normal fabrication fillet
                            dogbonePt = dogbone(i, pt_index, pointsList, mill);
                        }
                        Point3d cPt = new Point3d(dogbonePt);
                        // The extra 0.01 on the radius makes the circle reach just past the
                        // corner. Example with tboneA and mill 6: the centre is 3 from the corner
                        // along the edge and the radius is 3.01, an overshoot of 0.01.
                        Polyline inscribedPolygon = Polyline.CreateInscribedPolygon(new Circle(cPt, mill / 2.0 + 0.01), segments);
                        Brep.CreatePlanarBreps(inscribedPolygon.ToPolylineCurve(), 0.01);

                        if (allInside)
                        {
                            // Pocket regions are the inverse of the base, so an outer loop gains
                            // the circle here and an inner loop loses it.
                            if (inexList[i] == 0)
                            {
                                // in
                                editCurve = Curve.CreateBooleanUnion(new Curve[] { editCurve, inscribedPolygon.ToPolylineCurve() }, 0.01)[0];
                            }
                            else if (inexList[i] == 1)
                            {
                                // out
                                editCurve = Curve.CreateBooleanDifference(editCurve, inscribedPolygon.ToPolylineCurve(), 0.01)[0];
                            }
                        }
                        else
                        {
                            if (inexList[i] == 0)
                            {
                                // in
                                editCurve = Curve.CreateBooleanDifference(editCurve, inscribedPolygon.ToPolylineCurve(), 0.01)[0];
                            }
                            else if (inexList[i] == 1)
                            {
                                // out
                                editCurve = Curve.CreateBooleanUnion(new Curve[] { editCurve, inscribedPolygon.ToPolylineCurve() }, 0.01)[0];
                            }
                        }
                    }
                    curves.Add(editCurve);
                }
            }
            return Brep.CreatePlanarBreps(curves, 0.01);
        }

       

        /// <summary>
        /// Even loop indices offset along the previous edge (A), odd ones along the next edge (B).
        /// </summary>
        Vector3d tboneH(int i, int pt_index, List<List<Point3d>> pointsList, double mill)
        {
            Vector3d dogbonePt = new Vector3d();
            if (pt_index % 2 == 0)
            {
                dogbonePt = tboneA(i, pt_index, pointsList, mill);
            }
            else if(pt_index % 2 == 1) {

                dogbonePt = tboneB(i, pt_index, pointsList, mill);
            }
            return dogbonePt;
        }
        /// <summary>
        /// The reverse of tboneH: even indices use the next edge (B), odd ones the previous edge
        /// (A).
        /// </summary>
        Vector3d tboneI(int i, int pt_index, List<List<Point3d>> pointsList, double mill)
        {
            Vector3d dogbonePt = new Vector3d();
            if (pt_index % 2 == 0)
            {
                dogbonePt = tboneB(i, pt_index, pointsList, mill);
            }
            else if(pt_index % 2 == 1) {

                dogbonePt = tboneA(i, pt_index, pointsList, mill);
            }
            return dogbonePt;
        }

        /// <summary>
        /// Offsets along the shorter of the corner's two edges; ties go along the previous edge.
        /// Example: previous edge 10 and next edge 4 call tboneB, which offsets along the 4-long
        /// edge.
        /// </summary>
        Vector3d tboneS(int i, int pt_index, List<List<Point3d>> pointsList, double mill)
        {
            Vector3d dogbonePt = new Vector3d();
            // Dropping the repeated closing point lets the neighbour indices wrap cyclically with
            // the modulo.
            List<Point3d> withoutLast = new List<Point3d>(pointsList[i]);
            withoutLast.RemoveAt(withoutLast.Count - 1);
            Point3d prevPt = withoutLast[(pt_index - 1 + withoutLast.Count) % withoutLast.Count];
            Point3d curPt = withoutLast[pt_index];
            Point3d nextPt = withoutLast[(pt_index + 1) % withoutLast.Count];
            double prevDist = prevPt.DistanceTo(curPt);
            double nextDist = curPt.DistanceTo(nextPt);
            if (prevDist > nextDist)
            {
                dogbonePt = tboneB(i, pt_index, pointsList, mill);
            }
            else
            {
                dogbonePt = tboneA(i, pt_index, pointsList, mill);
            }
            return dogbonePt;
        }


        /// <summary>
        /// Returns the corner point itself, with no offset.
        /// </summary>
        Point3d old_dogbone(int i, int pt_index, List<List<Point3d>> pointsList)
        {
            Point3d dogbonePt = pointsList[i][pt_index];
            return dogbonePt;
        }

        /// <summary>
        /// Centres the circle mill/2 from the corner along the bisector of the two edge directions.
        /// </summary>
        Vector3d dogbone(int i, int pt_index, List<List<Point3d>> pointsList, double mill)
        {
            Point3d corner = new Point3d(pointsList[i][pt_index]);
            Point3d prevtop;
            Point3d nexttop;
            if (pt_index == 0)
            {
                // 始端の場合
                prevtop = new Point3d(pointsList[i][pointsList[i].Count - 2]);
                nexttop = new Point3d(pointsList[i][(pt_index + 1)]);
            }
            else if (pt_index == pointsList[i].Count - 1)
            {
                // 終端の場合
                prevtop = new Point3d(pointsList[i][(pt_index - 1)]);
                nexttop = new Point3d(pointsList[i][1]);
            }
            else
            {
                prevtop = new Point3d(pointsList[i][pt_index - 1]);
                nexttop = new Point3d(pointsList[i][pt_index + 1]);
            }

            Vector3d vtop = prevtop - corner;
            vtop.Unitize();
            Vector3d vnexttop = nexttop - corner;
            vnexttop.Unitize();

            // Both vectors were just unitised, so these lengths are 1 and each direction is
            // weighted 0.5. Example: corner (0,0), prev (10,0), next (0,10) and mill 6 give
            // bisector (0.707,0.707) and centre (2.12,2.12). The 3.01-radius circle then passes
            // 0.01 beyond the corner.
            double toplen = Math.Sqrt(Math.Pow(vtop[0], 2) + Math.Pow(vtop[1], 2) + Math.Pow(vtop[2], 2));
            double nexttoplen = Math.Sqrt(Math.Pow(vnexttop[0], 2) + Math.Pow(vnexttop[1], 2) + Math.Pow(vnexttop[2], 2));
            double x = (nexttoplen) / (toplen + nexttoplen) * vtop[0] + (toplen) / (toplen + nexttoplen) * vnexttop[0];
            double y = (nexttoplen) / (toplen + nexttoplen) * vtop[1] + (toplen) / (toplen + nexttoplen) * vnexttop[1];
            Vector3d vhalf = new Vector3d(x, y, 0);
            vhalf.Unitize();
            x = corner[0] + vhalf[0] * (mill / 2);
            y = corner[1] + vhalf[1] * (mill / 2);
            return new Vector3d(x, y, 0);
        }

        /// <summary>
        /// Centres the circle mill/2 from the corner along the edge toward the previous point, so
        /// the circle lies in that edge's direction and passes the corner by 0.01. Example: corner
        /// (0,0), prev (0,10) and mill 6 give centre (0,3).
        /// </summary>
        Vector3d tboneA(int i, int pt_index, List<List<Point3d>> pointsList, double mill)
        {
            Point3d corner = new Point3d(pointsList[i][pt_index]);
            Point3d prevtop;
            if (pt_index == 0)
            {
                // 始端の場合
                prevtop = new Point3d(pointsList[i][pointsList[i].Count - 2]);
            }
            else if (pt_index == pointsList[i].Count - 1)
            {
                // 終端の場合
                prevtop = new Point3d(pointsList[i][(pt_index - 1)]);
            }
            else
            {
                prevtop = new Point3d(pointsList[i][pt_index - 1]);
            }

            Vector3d vtop = prevtop - corner;
            vtop.Unitize();
            double x = corner[0] + vtop[0] * (mill / 2);
            double y = corner[1] + vtop[1] * (mill / 2);
            return new Vector3d(x, y, 0);
        }

        /// <summary>
        /// Same as tboneA but along the edge toward the next point; the closing index uses point 1
        /// as its next point.
        /// </summary>
        Vector3d tboneB(int i, int pt_index, List<List<Point3d>> pointsList, double mill)
        {
            Point3d corner = new Point3d(pointsList[i][pt_index]);
            Point3d nexttop;
            if (pt_index == 0)
            {
                // 始端の場合
                nexttop = new Point3d(pointsList[i][(pt_index + 1)]);
            }
            else if (pt_index == pointsList[i].Count - 1)
            {
                // 終端の場合
                nexttop = new Point3d(pointsList[i][1]);
            }
            else
            {
                nexttop = new Point3d(pointsList[i][pt_index + 1]);
            }

            Vector3d vnexttop = nexttop - corner;
            vnexttop.Unitize();
            double x = corner[0] + vnexttop[0] * (mill / 2);
            double y = corner[1] + vnexttop[1] * (mill / 2);
            return new Vector3d(x, y, 0);
        }
    }
}
