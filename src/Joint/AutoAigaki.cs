/*
 * Cuts matching joint notches or a through hole into two board-shaped Breps, osu and mesu, where
 * they overlap in an intersect part. ExtractBrepData reads each board's largest planar face into
 * per-board fields (base plane, edge curves, up vector, thickness), and every other method reads
 * those fields. It runs from the constructor, and again from SetOsuBrep, SetMesuBrep or
 * ExtractData. RunAigaki builds closed outlines from the intersect part's vertices and subtracts
 * extruded cutters from both boards, while RunPenetration cuts one hole into a single board.
 * Results go to ResultBrepOsu and ResultBrepMesu, and failures set a flag read through HasError
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace AlvoZo.Joint
{
    public class AutoAigaki
    {
        /// <summary>
        /// Distance used for every curve offset that reshapes a cutter outline, in RunPenetration
        /// and GetOffsetedBooleanCurve.
        /// </summary>
        private double offset;
        private RhinoDoc doc;
        /// <summary>
        /// Shared tolerance for the boolean, planar-brep, offset and vector comparison calls.
        /// </summary>
        private double tolerance;
        public int errorCode;
        /// <summary>
        /// Overlap solid whose vertices and faces define all cut geometry; read by RunPenetration
        /// and RunAigaki.
        /// </summary>
        public Brep intersectPart { get; set; }
        private Brep brepOsu;
        /// <summary>
        /// Starts as the input board and is replaced only when a boolean difference returns at
        /// least one piece, in which case the first piece is kept.
        /// </summary>
        public Brep ResultBrepOsu { get; set; }
        /// <summary>
        /// Board height measured from the bounding box by ExtractBrepData.
        /// </summary>
        private double osuThickness;
        
        /// <summary>
        /// Unit vector pointing from the base face into the board: the negated base plane normal.
        /// </summary>
        private Vector3d osuVector;
        private Plane osuBasePlane;
        private Plane osuTopPlane;
        private Surface osuBaseSurfae;
        /// <summary>
        /// Outer naked edges of the base face; GetRebuiltOsu joins them into the outline, and
        /// GetTwoPairsOfPoints tests vertices against them.
        /// </summary>
        private Curve[] osuBaseCurve;
        /// <summary>
        /// Naked edges of holes in the base face, added as inner boundaries when the board is
        /// rebuilt.
        /// </summary>
        private Curve[] osuBaseCurveInner;
        /// <summary>
        /// Copies of the outer base edges moved up by the thickness; RunAigaki matches the upper
        /// intersect face against these.
        /// </summary>
        private Curve[] osuTopCurve;
        private Box osuBBox;
        private Brep brepMesu;
        public Brep ResultBrepMesu { get; set; }
        private double mesuThickness;
        
        private Vector3d mesuVector;
        private Plane mesuBasePlane;
        private Plane mesuTopPlane;
        private Surface mesuBaseSurfae;
        private Curve[] mesuBaseCurve;
        private Curve[] mesuBaseCurveInner;
        private Curve[] mesuTopCurve;
        private Box mesuBBox;
        /// <summary>
        /// Set by any step that cannot continue and never reset to false, so once set it stays set
        /// for the life of the instance.
        /// </summary>
        private bool unsolvableError;
        /// <summary>
        /// Read only in the constructor to derive osuFactor, so changing it afterwards has no
        /// effect. For example, 0.3 gives osuFactor 0.7 and mesuFactor 0.3.
        /// </summary>
        public double aigakiFactor = 0.5;
        /// <summary>
        /// When the shortest outer-to-inner pair is shorter than this, RunAigaki returns without
        /// cutting and without setting the error flag.
        /// </summary>
        private double smallestAllowableLength = 25;
        /// <summary>
        /// Interpolation parameter passed to Lerp in GetOsuBooleanPoints.
        /// </summary>
        private double osuFactor = 0.5;
        private double mesuFactor = 0.5;



        /// <summary>
        /// The factors are derived before either board is read. Osu is extracted before mesu, and a
        /// failure in either one only sets the flag, so construction always completes.
        /// </summary>
        public AutoAigaki(RhinoDoc _doc, Brep _brepOsu, Brep _brepMesu, Brep _intersectPart, double _offset, double _tolerance)
        {
            doc = _doc;
            offset = _offset;
            tolerance = _tolerance;
            brepMesu = _brepMesu;
            brepOsu = _brepOsu;
            intersectPart = _intersectPart;
            osuFactor = 1 - aigakiFactor;
            mesuFactor = aigakiFactor;
            ResultBrepMesu = _brepMesu;
            ResultBrepOsu = _brepOsu;
            ExtractBrepData(brepOsu, isOsu: true);
            ExtractBrepData(brepMesu, isOsu: false);
        }

        /// <summary>
        /// Replaces the osu board, resets its result to the new board and re-reads its geometry;
        /// the mesu fields stay as they were.
        /// </summary>
        public void SetOsuBrep(Brep brep)
        {
            brepOsu = brep;
            ResultBrepOsu = brep;
            ExtractBrepData(brepOsu, isOsu: true);
        }

        /// <summary>
        /// Mirror of SetOsuBrep for the mesu board.
        /// </summary>
        public void SetMesuBrep(Brep brep)
        {
            brepMesu = brep;
            ResultBrepMesu = brep;
            ExtractBrepData(brepMesu, isOsu: false);
        }


        public bool HasError() { return unsolvableError; }

        /// <summary>
        /// Recomputes both boards' stored data from brepOsu and brepMesu, in the same order as the
        /// constructor.
        /// </summary>
        public void ExtractData()
        {
            ExtractBrepData(brepOsu, isOsu: true);
            ExtractBrepData(brepMesu, isOsu: false);
        }
        /// <summary>
        /// Rebuilds the osu board as a capped extrusion of its stored outline: the outer edges are
        /// joined, the hole edges are added, a planar face is made and pushed along osuVector by
        /// osuThickness. Each failing step returns the unchanged brepOsu, and no field is changed.
        /// </summary>
        public Brep GetRebuiltOsu()
        {
            Curve[] joinedCrvs = Curve.JoinCurves(osuBaseCurve);
            if (joinedCrvs == null || joinedCrvs.Length == 0)
            {
                return brepOsu;
            }

            // If the edges join into more than one curve, only the first is used as the outer
            // boundary.
            Curve outerCrv = joinedCrvs[0];
            
            List<Curve> crvs = new List<Curve> { outerCrv };

            foreach (Curve curve in osuBaseCurveInner)
            {
                crvs.Add(curve);
            }

            Brep[] planarBreps = Brep.CreatePlanarBreps(crvs, tolerance);

            if (planarBreps == null || planarBreps.Length == 0)
            {
                return brepOsu;
            }

            if (planarBreps[0].Faces == null || planarBreps[0].Faces.Count == 0)
            {
                return brepOsu;
            }

            // osuVector is unitized, so this vector's length equals the thickness.
            Vector3d vector = osuVector * osuThickness;

            Plane crvPlane;
            if(outerCrv.TryGetPlane(out crvPlane))
            {
                crvPlane.Normal.EpsilonEquals(osuVector, tolerance);
            }

            // The path line runs from the origin, so it supplies only the direction and length of
            // the extrusion.
            Brep extrusion = planarBreps[0].Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + vector), cap: true);

            if (extrusion != null)
            {
                return extrusion;
            }
            else
            {
                return brepOsu;
            }
        }

        /// <summary>
        /// Same procedure as GetRebuiltOsu, using the mesu fields and falling back to brepMesu.
        /// </summary>
        public Brep GetRebuiltMesu()
        {
            Curve[] joinedCrvs = Curve.JoinCurves(mesuBaseCurve);
            if (joinedCrvs == null || joinedCrvs.Length == 0)
            {
                return brepMesu;
            }

            Curve outerCrv = joinedCrvs[0];

            List<Curve> crvs = new List<Curve> { outerCrv };

            foreach (Curve curve in mesuBaseCurveInner)
            {
                crvs.Add(curve);
            }

            Brep[] planarBreps = Brep.CreatePlanarBreps(crvs, tolerance);

            if (planarBreps == null || planarBreps.Length == 0)
            {
                return brepMesu;
            }

            if (planarBreps[0].Faces == null || planarBreps[0].Faces.Count == 0)
            {
                return brepMesu;
            }

            Vector3d vector = mesuVector * mesuThickness;

            Plane crvPlane;
            if (outerCrv.TryGetPlane(out crvPlane))
            {
                crvPlane.Normal.EpsilonEquals(mesuVector, tolerance);
            }

            Brep extrusion = planarBreps[0].Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + vector), cap: true);

            if (extrusion != null)
            {
                return extrusion;
            }
            else
            {
                return brepMesu;
            }
        }

        public void ExtractDataForPartialAigaki()
        {
        }
        /// <summary>
        /// Picks the board that receives the hole. The convex hull of the intersect part's
        /// vertices, projected onto that board's base plane, is offset and extruded into a cutter.
        /// The cutter is then subtracted from that board only.
        /// </summary>
        public void RunPenetration()
        {
            bool osuMasterBrep = false;
            Brep[] mesuPieces = Brep.CreateBooleanDifference(brepMesu, brepOsu, tolerance);
            Brep[] reverseBooleanCheckBrep = Brep.CreateBooleanDifference(brepOsu, brepMesu, tolerance);
            // The difference returns null on failure, and the boards are then left as they are.
            if (mesuPieces == null)
            {
                unsolvableError = true;
                return;
            }
            // Subtracting osu from mesu gave several pieces, for example when osu splits mesu in
            // two. In that case the hole is cut into the osu board instead of mesu.
            if (mesuPieces.Count() > 1)
            {
                osuMasterBrep = true;
            }
            List<Point3d> vertices = intersectPart.Vertices.Select(v => v.Location).ToList(); // 各頂点抽出
            List<Point3d> footprintPoints = new List<Point3d>();
            foreach (Point3d p in vertices) {
                if (!osuMasterBrep)
                {
                    footprintPoints.Add(mesuBasePlane.ClosestPoint(p)); //メスの床面上に作る
                }
                else
                {
                    footprintPoints.Add(osuBasePlane.ClosestPoint(p)); //オスの床面上に作る
                }
            }
            List<Point3d> pointsOnWorldXY= new List<Point3d>();
            // Maps the projected points into World XY so a 2D hull can be computed; the inverse
            // below brings the hull back onto the board plane.
            Transform toWorldXY = Transform.PlaneToPlane(mesuBasePlane, Plane.WorldXY);
            if (osuMasterBrep) { toWorldXY = Transform.PlaneToPlane(osuBasePlane, Plane.WorldXY); }
            foreach (Point3d p in footprintPoints)
            {
                Point3d transformed = p;
                transformed.Transform(toWorldXY);
                pointsOnWorldXY.Add(transformed);
            }

            List<Point2d> points2d = pointsOnWorldXY.Select(p => AigakiUtility.ConvertFromPoint3d(p)).ToList();
            List<Point3d> hullPoints = ConvexHull.ComputeConvexHull(points2d).Select(p => AigakiUtility.ConvertFromPoint2d(p)).ToList();
            // Repeats the first hull point so the polyline below is closed.
            hullPoints.Add(hullPoints[0]);

            List<Point3d> hullOnBoardPlane = new List<Point3d>();
            Transform fromWorldXY = Transform.Identity;
            toWorldXY.TryGetInverse(out fromWorldXY);
            foreach(Point3d p in hullPoints)
            {
                Point3d transformed = p;
                transformed.Transform(fromWorldXY);
                hullOnBoardPlane.Add(transformed);
            }
            PolylineCurve hullPolyline = new PolylineCurve(hullOnBoardPlane);
            // The mesu-plane offset is computed first and replaced by the osu-plane offset when
            // osu is the master board.
            Curve[] offsetedCurves = hullPolyline.Offset(mesuBasePlane, offset, tolerance, CurveOffsetCornerStyle.Sharp);
            if (osuMasterBrep) {offsetedCurves= hullPolyline.Offset(osuBasePlane, offset, tolerance, CurveOffsetCornerStyle.Sharp); }
            if (offsetedCurves == null || offsetedCurves.Length == 0) {
                unsolvableError = true;
                return; }
            if (!osuMasterBrep)
            {
                // The cutter is four thicknesses long and is shifted two thicknesses along the up
                // vector. With thickness 30, that is a 120-long prism moved by 60.
                Extrusion holeCutter = Rhino.Geometry.Extrusion.Create(offsetedCurves[0], mesuThickness*4, cap: true);
                Transform translation = Transform.Translation(mesuVector * 2 * mesuThickness);
                holeCutter.Transform(translation);
                Brep[] newMesu = Brep.CreateBooleanDifference(brepMesu, holeCutter.ToBrep(), tolerance);
                // A null or empty result from the difference leaves the board as it is.
                if (newMesu == null || newMesu.Length == 0)
                {
                    unsolvableError = true;
                    return;
                }
                ResultBrepMesu = newMesu[0];
            }
            else
            {
                Extrusion holeCutter = Rhino.Geometry.Extrusion.Create(offsetedCurves[0], osuThickness*4, cap: true);
                Transform translation = Transform.Translation(osuVector * 2 * osuThickness);
                holeCutter.Transform(translation);
                Brep[] newBrep = Brep.CreateBooleanDifference(brepOsu, holeCutter.ToBrep(), tolerance);
                if (newBrep == null || newBrep.Length == 0)
                {
                    unsolvableError = true;
                    return;
                }
                ResultBrepOsu = newBrep[0];
            }

        }



        public void RunPartialAigaki()
        {
        }

        /// <summary>
        /// Cuts the notches. Pairs of outer and inner points are collected for the lower and upper
        /// faces of the intersect part, and the shortest pair sets the cut direction and depth.
        /// Outlines for both boards are extruded and subtracted, and each subtraction is applied
        /// independently.
        /// </summary>
        public void RunAigaki()
        {
            // The lower face is found by -osuVector and the upper face by osuVector.
            Brep osuFace = AigakiUtility.GetFaceUsingNormalVector(intersectPart, -osuVector);
            Brep mesuFace = AigakiUtility.GetFaceUsingNormalVector(intersectPart, osuVector);
            if (osuFace == null || mesuFace == null)
            {
                unsolvableError = true;
                return;
            }
            List<(Point3d item1, Point3d item2)> osuPointPair = GetTwoPairsOfPoints(osuFace, brepOsu, osuBaseCurve, osuBasePlane);
            // The upper face is tested against the osu board's top curves and top plane, with
            // isBot false, so both sets of pairs are measured on the osu board.
            List<(Point3d item1, Point3d item2)> mesuPointPair = GetTwoPairsOfPoints(mesuFace, brepOsu, osuTopCurve, osuTopPlane, isBot: false);
            List<(Point3d, Point3d)> combinedPoints = osuPointPair.Concat(mesuPointPair).ToList();
            // Fewer than four pairs, including none, sets the error.
            if ( combinedPoints == null || combinedPoints.Count() == 0 || combinedPoints.Count()<4) { 
                unsolvableError = true;
                return;
            }

            // Item1 is the outer point and Item2 the inner one. For example, outer (0,0,0) and
            // inner (0,40,0) give a length of 40 and a direction of +Y, which passes the check; a
            // length of 20 would end the method with the boards unchanged.
            int shortestPairIndex = AigakiUtility.GetShortestPairIndex(combinedPoints);
            Point3d shortestPointA = combinedPoints[shortestPairIndex].Item1;
            Vector3d matchVector = combinedPoints[shortestPairIndex].Item2 - shortestPointA;
            double shortestLength = matchVector.Length;
            matchVector.Unitize();
            if (shortestLength < smallestAllowableLength)
            {
                return;
            }
            Point3d[] osuBooleanPoints = GetOsuBooleanPoints(combinedPoints, matchVector);
            if (osuBooleanPoints == null || osuBooleanPoints.Length < 4)
            {
                unsolvableError = true;
                return;
            }
            // The cutter height is twice the board thickness. A failed extrusion or boolean leaves
            // ResultBrepOsu as it was and sets no error.
            var osuExtrusion = Extrusion.Create(GetOffsetedBooleanCurve(osuBooleanPoints, osuBasePlane, osuVector), osuThickness*2, true);
            if (osuExtrusion != null)
            {

                Brep[] newOsu = Brep.CreateBooleanDifference(brepOsu, osuExtrusion.ToBrep(), tolerance);
                if (newOsu != null && newOsu.Length > 0)
                {
                    ResultBrepOsu = newOsu[0];
                }
            }

            // The mesu outline is built from the osu points, not from the osu cut, so it is
            // computed even when the osu subtraction failed.
            Point3d[] mesuBooleanPoints = GetMesuBooleanPoints(osuBooleanPoints, matchVector, shortestLength);
            var mesuExtrusion = Extrusion.Create(GetOffsetedBooleanCurve(mesuBooleanPoints, mesuBasePlane, mesuVector), mesuThickness*2, true);
            if (mesuExtrusion != null)
            {
                Brep[] newMesu = Brep.CreateBooleanDifference(brepMesu, mesuExtrusion.ToBrep(), tolerance);
                if (newMesu != null && newMesu.Length > 0)
                {
                    ResultBrepMesu = newMesu[0];
                }
            }





            return;

        }

        /// <summary>
        /// アイガキで使うboolean用のpointをつくる
        /// </summary>
        /// <param name="combinedPoints"></param>
        /// <param name="osuMoveDirection"></param>
        /// <returns></returns>
        private Point3d[] GetOsuBooleanPoints(List<(Point3d, Point3d)> combinedPoints, Vector3d osuMoveDirection)
        {


            // The outer points are projected onto the osu base plane, and the farthest-apart pair
            // marks the two ends of the joint. A side plane goes through each end.
            var outerPoints = combinedPoints.Select(pointTuple => pointTuple.Item1).ToList(); // タプルの最初の点のみを抽出
            List<Point3d> outerPointsOnBase = new List<Point3d>();
            foreach (var p in outerPoints) { outerPointsOnBase.Add(osuBasePlane.ClosestPoint(p)); }
            (Point3d, Point3d) longestPair = AigakiUtility.GetLongestPointPair(outerPointsOnBase);
            // An Unset pair from the helper sets the error and returns null, which RunAigaki also
            // treats as a failure.
            if (longestPair.Item1 == Point3d.Unset || longestPair.Item2 == Point3d.Unset)
            {
                unsolvableError = true;
                return null;
            }
            var topPointForOsu = longestPair.Item2;
            var sidePointForOsu = topPointForOsu + osuMoveDirection;
            var crossPointForOsu = topPointForOsu + osuVector;
            // The plane through the end point, that point plus the move direction and that point
            // plus osuVector contains both directions. Projecting onto it keeps position along the
            // cut and the height and moves points sideways onto that end.
            var osuSidePlane = new Plane(topPointForOsu, sidePointForOsu, crossPointForOsu); // OSU用の面

            var topPointForMesu = longestPair.Item1;
            var sidePointForMesu = topPointForMesu + osuMoveDirection;
            var crossPointForMesu = topPointForMesu + osuVector;
            var mesuSidePlane = new Plane(topPointForMesu, sidePointForMesu, crossPointForMesu);

            // Same shortest pair RunAigaki already chose.
            var shortestPairIndex = AigakiUtility.GetShortestPairIndex(combinedPoints);
            var pointA = combinedPoints[shortestPairIndex].Item1;
            var pointB = combinedPoints[shortestPairIndex].Item2;
            var mixedPointOsu = AigakiUtility.Lerp(pointA, pointB, osuFactor);
            var mixedPointMesu = AigakiUtility.Lerp(pointB, pointA, 4);

            var shortCutPointOsu = osuBasePlane.ClosestPoint(mixedPointOsu);
            var shortCutPointMesu = osuBasePlane.ClosestPoint(mixedPointMesu);

            Point3d osuBooleanStartPoint = osuSidePlane.ClosestPoint(shortCutPointOsu);
            Point3d osuBooleanEndPoint = osuSidePlane.ClosestPoint(shortCutPointMesu);
            Point3d mesuBooleanEndPoint = mesuSidePlane.ClosestPoint(osuBooleanEndPoint);
            Point3d mesuBooleanStartPoint = mesuSidePlane.ClosestPoint(osuBooleanStartPoint);
            // Two corners on the osu-end plane and their projections on the other end plane form a
            // four-sided outline, and the first corner is repeated to close it.
            return new Point3d[] { osuBooleanStartPoint, osuBooleanEndPoint, mesuBooleanEndPoint, mesuBooleanStartPoint, osuBooleanStartPoint };

        }

        /// <summary>
        /// Makes the polyline counter-clockwise in its own fitted plane and offsets it by offset.
        /// If the offset fails, the polyline itself is kept. The result is reversed when its fitted
        /// plane normal is not within tolerance of the given vector.
        /// </summary>
        private Curve GetOffsetedBooleanCurve(Point3d[] booleanPoints,Plane basePlane, Vector3d vector)
        {
            PolylineCurve pline = new PolylineCurve(booleanPoints);
            Plane plane = new Plane(basePlane);
            if (pline.TryGetPlane(out plane))
            {
                if (pline.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise)
                {
                    pline.Reverse();
                }
            }
            Curve[] offsetedpol = pline.Offset(plane, offset, tolerance, CurveOffsetCornerStyle.Sharp);
            Curve offsetedBooleanPolyLine = pline;
            if (offsetedpol != null && offsetedpol.Length != 0)
            {
                offsetedBooleanPolyLine = offsetedpol[0];
            }
            Plane offsetedPlane;
            offsetedPlane = new Plane();
            if (offsetedBooleanPolyLine.TryGetPlane(out offsetedPlane))
            {
                var offsetDirection = offsetedPlane.Normal;
                if (!offsetDirection.EpsilonEquals(vector, tolerance))
                {
                    offsetedBooleanPolyLine.Reverse();
                }
            }

            return offsetedBooleanPolyLine;
        }

        /// <summary>
        /// Takes corners 0 and 3 of the osu outline plus copies raised by the osu thickness, and
        /// projects all four onto the mesu base plane. The farthest pair is one edge, and a
        /// parallel edge is moved twice the shortest length along the move direction. For a
        /// shortest length of 40, the outline reaches 80 along that direction.
        /// </summary>
        private Point3d[] GetMesuBooleanPoints(Point3d[] osuBooleanPoints, Vector3d osuMoveDirection, double osuMoveLength)
        {
            Point3d pA = osuBooleanPoints[0];
            Point3d pB = osuBooleanPoints[3];
            //osuを高さ方向に伸ばしてその一点を取得する。
            List<Point3d> osuPointList = new List<Point3d>();
            Transform t = Transform.Translation(osuVector * osuThickness);
            osuPointList.Add(pA);
            osuPointList.Add(pB);
            Point3d pATop = pA;
            pATop.Transform(t);
            Point3d pBTop = pB;
            pBTop.Transform(t);
            osuPointList.Add(pBTop);
            osuPointList.Add(pATop);
            List<Point3d> pointsOnMesuBase = new List<Point3d>();
            foreach (Point3d p in osuPointList)
            {
                pointsOnMesuBase.Add(mesuBasePlane.ClosestPoint(p)); //メスの床面上に作る
            }
            (Point3d, Point3d) longestPair = AigakiUtility.GetLongestPointPair(pointsOnMesuBase);
            Point3d top = longestPair.Item1;
            Point3d bottom = longestPair.Item2;
            Point3d closestTop = mesuBasePlane.ClosestPoint(top);
            Point3d closestBottom = mesuBasePlane.ClosestPoint(bottom);
            Point3d ribTop = closestBottom + 2 * osuMoveLength * osuMoveDirection;
            Point3d ribBottom = closestTop + 2 * osuMoveLength * osuMoveDirection;

            // The order top, bottom, bottom moved, top moved gives a closed outline whose edges do
            // not cross.
            return new Point3d[] { closestTop, closestBottom, ribTop, ribBottom, closestTop };
        }

        /// <summary>
        /// Sorts the face's vertices into points on the board outline and points inside it, using a
        /// fixed 0.0001 tolerance, and drops vertices that are neither. Two or more of each is the
        /// normal case. Four or more on the outline means the face crosses the board fully, so
        /// those points are split again. Otherwise the list is empty.
        /// </summary>
        private List<(Point3d, Point3d)> GetTwoPairsOfPoints(
            Brep intersectionFace,
            Brep mainBrep,
            Curve[] brepCurve,
            Plane brepPlane,
            bool isBot = true)
        {
            double pointTolerance = 0.0001;
            List<(Point3d, Point3d)> combinedPoints = new List<(Point3d, Point3d)>();
            //点が存在しない時は結果なしという判定を出す。
            List<Point3d> pointlist = new List<Point3d>();
            foreach (var v in intersectionFace.Vertices)
            {
                pointlist.Add(v.Location);
            }
            List<Point3d> pointOnMainBrep = new List<Point3d>();
            List<Point3d> pointInMainBrep = new List<Point3d>();
            foreach (Point3d p0 in pointlist)
            {
                if (AigakiUtility.IsPointOnCurve(p0, brepCurve, brepPlane, pointTolerance))
                {
                    pointOnMainBrep.Add(p0);
                }
                else if (AigakiUtility.IsPointInCurve(p0, brepCurve, brepPlane, pointTolerance))
                {
                    pointInMainBrep.Add(p0);
                }
            }
            // Outer naked edges of the face; candidate segments must coincide with one of these.
            var intersectionCurves = intersectionFace.DuplicateNakedEdgeCurves(true, false);
            if (pointOnMainBrep.Count >= 2 && pointInMainBrep.Count >= 2)
            {
                return GetPointPairForNormalCase(intersectionCurves, pointOnMainBrep, pointInMainBrep, tolerance);
            }
            else if (pointOnMainBrep.Count >= 4)
            { //面を切ったタイプ
                // The on-outline points are copied first because both lists are cleared and reused
                // as outputs of the split below.
                List<Point3d> allpoints = new List<Point3d>(pointOnMainBrep);
                pointOnMainBrep.Clear();
                pointInMainBrep.Clear();
                SeparateOuterAndInnerCurvesForFullIntersectionCase(brepCurve, allpoints, ref pointOnMainBrep, ref pointInMainBrep, 0.01, isBot);
                return GetPointPairForNormalCase(intersectionCurves, pointOnMainBrep, pointInMainBrep, tolerance);
            }
            return combinedPoints;
        }





        /// <summary>
        /// 床面の周上の点と中の点の２組を抽出した時に使う通常のアイガキのための点抽出
        /// </summary>
        /// <param name="intersectionCurves"></param>
        /// <param name="outerPoints"></param>
        /// <param name="innerPoints"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        private List<(Point3d item1, Point3d item2)> GetPointPairForNormalCase(Curve[] intersectionCurves, List<Point3d> outerPoints, List<Point3d> innerPoints, double tolerance)
        {
            List<(Point3d item1, Point3d item2)> combinedPoints = new List<(Point3d item1, Point3d item2)>();

            foreach (var outerPoint in outerPoints)
            {
                foreach (var innerPoint in innerPoints)
                {
                    Curve connectionCurve = new LineCurve(new Line(outerPoint, innerPoint));

                    foreach (var intersectionCurve in intersectionCurves)
                    {
                        // 曲線が同じかどうかを判定
                        if (connectionCurve.GetLength() > tolerance &&
                            AigakiUtility.AreCurvesCoincidentAndSame(connectionCurve, intersectionCurve, tolerance))
                        {
                            combinedPoints.Add((outerPoint, innerPoint));
                        }
                    }
                }
            }

            return combinedPoints;
        }

        /// <summary>
        /// 全部交差と呼んでいるものに使う 外と内の点を抽出する
        /// </summary>
        /// <param name="curves"></param>
        /// <param name="allpoints"></param>
        /// <param name="outerPoints"></param>
        /// <param name="innerPoints"></param>
        /// <param name="tolerance"></param>
        private void SeparateOuterAndInnerCurvesForFullIntersectionCase(Curve[] curves, List<Point3d> allpoints, ref List<Point3d> outerPoints, ref List<Point3d> innerPoints, double tolerance, bool isBot)
        {
            // Checks every point pair against the line through each curve's start and end points,
            // here with a 0.01 tolerance. The first pair sharing a line becomes the outer pair and
            // later pairs are added as inner points. For example, if a and b lie on one edge line
            // and c and d on another, a and b become outer and c and d inner.
            for (int i = 0; i < allpoints.Count; i++)
            {
                for (int j = i + 1; j < allpoints.Count; j++)
                {
                    foreach (var curve in curves)
                    {
                        // Stops as soon as both lists hold at least two points.
                        if (outerPoints.Count >= 2 && innerPoints.Count >= 2)
                        {
                            return;
                        }
                        bool isOnLine1 = AigakiUtility.IsPointOnLine(allpoints[i], curve.PointAtStart, curve.PointAtEnd, tolerance);
                        bool isOnLine2 = AigakiUtility.IsPointOnLine(allpoints[j], curve.PointAtStart, curve.PointAtEnd, tolerance);
                        if (allpoints[i].DistanceTo(allpoints[j]) > tolerance && isOnLine1 && isOnLine2)
                        {
                            if (outerPoints.Count == 0)
                            {
                                outerPoints.Add(allpoints[i]);
                                outerPoints.Add(allpoints[j]);
                            }
                            else
                            {
                                innerPoints.Add(allpoints[i]);
                                innerPoints.Add(allpoints[j]);
                            }
                        }
                    }
                }

            }
            return;
        }



        /// <summary>
        /// Brepの床面・厚み・向きを抽出し、フィールドに入れる
        /// </summary>
        /// <param name="brep"></param>
        /// <param name="isOsu"></param>
        private void ExtractBrepData(Brep brep, bool isOsu)
        {
            // The largest planar surface is taken as the base face. On any early return, this
            // board's fields keep their previous values and the error flag is set.
            Brep surfaceBrep = AigakiUtility.GetBiggestPlanarSurface(brep);
            if (surfaceBrep == null || surfaceBrep.Faces.Count == 0)
            {
                unsolvableError = true;
                return;
            }
            Surface baseSurface = surfaceBrep.Faces[0];
            Plane baseSurfacePlane = Plane.WorldXY;
            // Outer naked edges only; the next call returns only the inner (hole) edges.
            Curve[] baseCurve = surfaceBrep.DuplicateNakedEdgeCurves(true, false);
            Curve[] baseCurveInner = surfaceBrep.DuplicateNakedEdgeCurves(false, true);

            if (!AigakiUtility.GetSurfacePlane(baseSurface, out baseSurfacePlane))
            {
                // エラーハンドリング
                unsolvableError = true;
                return;
            }

            if (baseSurfacePlane.Origin == Point3d.Unset)
            {
                // エラーハンドリング
                unsolvableError = true;
                return;
            }


            Vector3d upVector = -1 * baseSurfacePlane.Normal; //下面と地面が接しているので-1を掛けている
            upVector.Unitize();
            Box boundingBox;
            if (!AigakiUtility.GetBoundingBox(brep, baseSurfacePlane, out boundingBox))
            {
                unsolvableError = true;
                return;
            }

            double length1 = 24.0f;
            double length2 = 24.0f;
            double length3 = 24.0f;

            // Only the third dimension from the helper is used, as the board thickness.
            AigakiUtility.GetParallelSideDimension(boundingBox, out length1, out length2, out length3);
            var height = length3;
            Transform topConstructionTransform = Transform.Translation(upVector * height);
            Curve[] topCurve = baseCurve.Select(curve => curve.DuplicateCurve()).ToArray();
            foreach (Curve curve in topCurve)
            {
                curve.Transform(topConstructionTransform);
            }
            Point3d topPlanePoint = baseSurfacePlane.Origin;
            topPlanePoint.Transform(topConstructionTransform);
            // The top plane keeps the base plane's normal, so both planes face the same way and
            // lie one thickness apart.
            Plane topPlane = new Plane(topPlanePoint, baseSurfacePlane.Normal);
            // The same results are written to either the osu or the mesu set of fields.
            if (isOsu)
            {
                osuThickness = height;
                osuVector = upVector;
                osuBasePlane = baseSurfacePlane;
                osuTopPlane = topPlane;
                osuBBox = boundingBox;
                osuBaseSurfae = baseSurface;
                osuBaseCurve = baseCurve;
                osuTopCurve = topCurve;
                osuBaseCurveInner = baseCurveInner;
                return;
            }
            else
            {
                mesuThickness = height;
                mesuVector = upVector;
                mesuBasePlane = baseSurfacePlane;
                mesuTopPlane = topPlane;
                mesuBBox = boundingBox;
                mesuBaseSurfae = baseSurface;
                mesuBaseCurve = baseCurve;
                mesuTopCurve = topCurve;
                mesuBaseCurveInner = baseCurveInner;
            }
        }





    }


}
