/*
 * Derives, from two flat panel solids that touch face to face (the osu and the mesu), the per-face
 * geometry that finger or hozo joints are built from. The constructor stores the inputs and runs
 * Measure once. Measure finds the contact faces, their outward normals and the rectangular joint
 * faces, then the width, depth, reference point and unit direction of each joint face. Last, it
 * calls the two abstract methods, so a subclass sets the finger count and width for each face.
 * Every per-face list shares one index with osuHozoSurfaces, and any step that fails throws an
 * Exception with a localized message.
 */
using AlvoZo.Helpers.Panel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoZo.Classes.Hozo
{
    /// <summary>
    /// フィンガー処理の基礎となる情報
    /// </summary>
    public abstract class FingerPayloadBase
    {
        #region フィールド

        /// <summary>
        /// 穂蔵面のリスト
        /// </summary>
        private List<Rhino.Geometry.Brep> _osuHozoSurfaces = null;

        /// <summary>
        /// 穂蔵面に対応する、面の幅のリスト
        /// </summary>
        private List<double> _osuWidthList = null;

        /// <summary>
        /// 穂蔵面に対応する、面の奥行きのリスト
        /// </summary>
        private List<double> _osuDepthList = null;

        /// <summary>
        /// 穂蔵面をワールド座標における原点に移動した位置から見たときの、面の長側の辺と原点との距離が近い方の端点を持つリスト
        /// </summary>
        private List<Rhino.Geometry.Point3d> _osuReferencePointList = null;

        /// <summary>
        /// 穂蔵面をワールド座標における原点に移動した位置から見たときの、面の長側の辺の、上記の参照点から見て長辺の伸びている方
        /// の方向単位ベクトルを持つリスト
        /// </summary>
        private List<Rhino.Geometry.Vector3d> _osuWidthVectorList = null;

        /// <summary>
        /// 穂蔵面をワールド座標における原点に移動した位置から見たときの、面の短側の辺の、上記の参照点のから見て、上記の長辺の伸
        /// びている方と垂直に交差する、短辺の伸びている方の方向単位ベクトルを持つリスト
        /// </summary>
        private List<Rhino.Geometry.Vector3d> _osuDepthVectorList = null;

        /// <summary>
        /// fingernum
        /// </summary>
        private List<int> _fingerNumList = null;

        /// <summary>
        /// fingerWidthList
        /// </summary>
        private List<double> _fingerWidthList = null;

        /// <summary>
        /// 実装したパターンそれぞれの場合における穂部材の分割数の最大値
        /// </summary>
        protected List<int> _maxFingerNumList = null;

        #endregion フィールド

        #region プロパティ

        #region 入力されたプロパティ

        /// <summary>
        /// 穂部材のソリッド
        /// </summary>
        public Rhino.Geometry.Brep osu { get; private set; }

        /// <summary>
        /// 目部材のソリッド
        /// </summary>
        public Rhino.Geometry.Brep mesu { get; private set; }

        /// <summary>
        /// 穂部材の厚さ
        /// </summary>
        public double osuThickness { get; private set; }

        /// <summary>
        /// 目部材の厚さ
        /// </summary>
        public double mesuThickness { get; private set; }

        /// <summary>
        /// 穂方面の幅の最小値
        /// </summary>
        public double minimumOsuWidth { get; private set; }

        /// <summary>
        /// フィンガーの幅の最小値
        /// </summary>
        public double minimumFingerWidth { get; private set; }

        /// <summary>
        /// 穂の穂蔵面のリスト
        /// </summary>
        public IReadOnlyList<Rhino.Geometry.Brep> osuHozoSurfaces => _osuHozoSurfaces;

        /// <summary>
        /// 穂の穂蔵面の法線単位ベクトル
        /// </summary>
        public Rhino.Geometry.Vector3d osuNormalVector { get; private set; }

        /// <summary>
        /// 目の穂蔵面の法線単位ベクトル
        /// </summary>
        public Rhino.Geometry.Vector3d mesuNormalVector { get; private set; }

        /// <summary>
        /// osuWidthList
        /// </summary>
        public IReadOnlyList<double> osuWidthList => _osuWidthList;

        /// <summary>
        /// osuDepthList
        /// </summary>
        public IReadOnlyList<double> osuDepthList => _osuDepthList;

        /// <summary>
        /// osuReferencePointList
        /// </summary>
        public IReadOnlyList<Rhino.Geometry.Point3d> osuReferencePointList => _osuReferencePointList;

        /// <summary>
        /// osuWidthVectorList
        /// </summary>
        public IReadOnlyList<Rhino.Geometry.Vector3d> osuWidthVectorList => _osuWidthVectorList;

        /// <summary>
        /// osuDepthVectorList
        /// </summary>
        public IReadOnlyList<Rhino.Geometry.Vector3d> osuDepthVectorList => _osuDepthVectorList;

        /// <summary>
        /// fingerNumList
        /// </summary>
        public IReadOnlyList<int> fingerNumList => _fingerNumList;

        /// <summary>
        /// fingerWidthList
        /// </summary>
        public IReadOnlyList<double> fingerWidthList => _fingerWidthList;

        /// <summary>
        /// maxFingerNumList
        /// </summary>
        public IReadOnlyList<int> maxFingerNumList => _maxFingerNumList;

        /// <summary>
        /// 内外判定のオフセット量
        /// </summary>
        public double offset { get; private set; }

        /// <summary>
        /// 加工幅
        /// </summary>
        public double mill { get; private set; }

        /// <summary>
        /// 形状判定の許容誤差
        /// </summary>
        public double tolerance { get; private set; }

        /// <summary>
        /// 角度判定の許表誤差
        /// </summary>
        public double tolerance_angle { get; private set; }

        /// <summary>
        /// モデルの絶対公差
        /// </summary>
        public double modelAbsoluteTolerance { get; private set; }

        #endregion 入力されたプロパティ

        #endregion プロパティ

        #region コンストラクタ-

        /// <summary>
        /// Takes the two solids, the inside/outside offset, the machining width and the model
        /// tolerance, and measures everything before returning. Any geometry that is unsuitable
        /// makes the constructor throw.
        /// </summary>
        public FingerPayloadBase(
            Rhino.Geometry.Brep osu,
            Rhino.Geometry.Brep mesu,
            double offset,
            double mill,
            double modelAbsoluteTolerance
            )
        {
            this.osu = osu;
            this.mesu = mesu;
            this.offset = offset;
            this.mill = mill;
            // The shape tolerance is fixed at 0.1 model units and is not taken from
            // modelAbsoluteTolerance; it is used for face merging, intersections, offsets and
            // closing curves.
            this.tolerance = 0.1;
            // The angle tolerance is in degrees: GetMesuContactSurfaces turns it into cos(PI * 0.1
            // / 180) ≈ 0.9999985 as the least absolute dot product two face normals may have.
            this.tolerance_angle = 0.1;
            this.modelAbsoluteTolerance = modelAbsoluteTolerance;

            // Measure has to come after every assignment above because it reads tolerance,
            // tolerance_angle and modelAbsoluteTolerance. It also calls the abstract overrides,
            // which run before the derived constructor body, so they can only use state that
            // Measure has already set.
            Measure();
        }

        #endregion コンストラクタ

        #region メソッド

        #region セッター

        /// <summary>
        /// fingerNumを変更し、それに伴ってosuWidthListを変更する。
        /// </summary>
        /// <param name="index">変更対象であるfingerNumのインデックスを指定。</param>
        /// <param name="fingerNum">新しく設定するfingerNum。</param>
        public void SetFingerNum(int index, int fingerNum)
        {
            // The index must be valid for fingerNumList. Every finger width is then recomputed
            // from the whole count list, not only the entry at this index.
            _fingerNumList[index] = fingerNum;
            _fingerWidthList = CulcFingerWidthList();
        }

        /// <summary>
        /// オフセット量を変更する
        /// </summary>
        /// <param name="offset">新しく設定するオフセット量</param>
        public void SetOffset(double offset)
        {
            // Only the stored value changes; nothing measured from it is recalculated.
            this.offset = offset;
        }

        #endregion セッター

        #region サブメソッド

        /// <summary>
        /// 穂と目の入力値を計算する
        /// </summary>
        private void Measure()
        {
            // 穂と目が平面体(平たいBrep)かどうかを判定する
            osu.MergeCoplanarFaces(tolerance);
            // Coplanar faces of both solids are merged in place before the planarity test, so a
            // panel side split into several faces counts as a single face here and in the contact
            // search.
            mesu.MergeCoplanarFaces(tolerance);
            bool osuPlanarCheck = TalvidorDesignToolsUtility.IsBrepPlanar(osu);
            bool mesuPlanarCheck = TalvidorDesignToolsUtility.IsBrepPlanar(mesu);

            // The joint is rejected if either solid fails the flat-panel test; no partial result
            // is kept.
            if (!osuPlanarCheck || !mesuPlanarCheck) throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerPlanarSolidError"));

            // 穂部材と目部材の厚さを取得しておく
            double osuThickness = PanelHelpers.CulcPanelThickness(osu);
            // The two thicknesses are kept as properties, and osuThickness also sets the minimums
            // below. For example, a thickness of 10 gives minimumOsuWidth 30 and
            // minimumFingerWidth 10.
            double mesuThickness = PanelHelpers.CulcPanelThickness(mesu);
            this.osuThickness = osuThickness;
            this.mesuThickness = mesuThickness;

            // 穂部材の幅の最小値、mimimumWidthを、穂部材の厚さの3倍とする。
            minimumOsuWidth = osuThickness * 3;

            // フィンガー部分の最小の幅を穂部材の厚さと同じとする。
            minimumFingerWidth = osuThickness;

            // 接触面の面積が最も大きいものを目方の基準面とする
            List<Rhino.Geometry.Brep> osuContactSurfaces
                = FingerPayloadHelpers.GetOsuContactSurfaces(osu, mesu, tolerance);

            // A null result covers two cases: the solids overlap in volume, or no osu face touches
            // the mesu.
            if (osuContactSurfaces == null) throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerContactError"));

            // Picks the largest mesu face that is parallel to an osu contact face and touches it.
            // It throws on its own when there is none.
            Brep mesuContactSurface
                = FingerPayloadHelpers.GetMesuContactSurfaces(mesu, osuContactSurfaces, tolerance, tolerance_angle);

            // 穂方接触面の最大値と目方接触面の面積の大小比較
            if (!FingerPayloadHelpers.IsMesuAreaLagerThanOsu(osuContactSurfaces, mesuContactSurface))
                throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerOrderError"));

            // 目方接触面の法線単位ベクトルを取得する
            this.mesuNormalVector = mesuContactSurface.Surfaces[0].NormalAt(0.5, 0.5);

            // 穂部材表面形状を取得する
            _osuHozoSurfaces = GetOsuHozoSurfaces(osuContactSurfaces, mesuContactSurface);

            // 穂の穂蔵面の法線ベクトルを取得する
            this.osuNormalVector = _osuHozoSurfaces[0].Surfaces[0].NormalAt(0.5, 0.5);
            // Both normals are flipped where needed so that each points out of its own solid. The
            // test uses a point one unit from the face centroid.
            osuNormalVector = FingerPayloadHelpers.ModifyVectorDirection(
                osuNormalVector, _osuHozoSurfaces[0], osu, tolerance);
            mesuNormalVector = FingerPayloadHelpers.ModifyVectorDirection(
                mesuNormalVector, mesuContactSurface, mesu, tolerance);

            // 穂部材表面形状の横幅と奥行きの長さを計算する
            GetOsuWidthsDepth();

            // 穂部材表面形状のフィンガー数を求める
            _fingerNumList = GetDefaultFingerCounts();

            // 穂部材表面形状のフィンガー幅を計算する
            _fingerWidthList = CulcFingerWidthList();
        }

        /// <summary>
        /// 穂部材表面形状を計算する
        /// </summary>
        /// <param name="osuContactSurfaces">OSuContactSurfaces</param>
        /// <param name="mesuContactSurface">MesuContactSurface</param>
        /// <returns>List of Brep</returns>
        private List<Brep> GetOsuHozoSurfaces(
            List<Rhino.Geometry.Brep> osuContactSurfaces, Rhino.Geometry.Brep mesuContactSurface)
        {
            // Collects closed planar outlines from every osu contact face before any of them are
            // processed.
            List<Rhino.Geometry.Brep> osuContactOutlineSurfaces = new List<Rhino.Geometry.Brep>();

            List<Rhino.Geometry.Brep> result = null;

            foreach (Rhino.Geometry.Brep item in osuContactSurfaces)
            {
                // Each osu contact face is intersected with the scaled copy of the mesu contact
                // surface. The curves this gives are joined, closed within tolerance and filled as
                // planar breps.
                Rhino.Geometry.Brep scaledItem
                    = PanelHelpers.ScaleSrf(mesuContactSurface);

                // 切り口の断面を求める（公差の数値は適当に設定しています）
                Rhino.Geometry.Curve[] crv;
                Rhino.Geometry.Point3d[] pt;
                bool isIntersect
                    = Rhino.Geometry.Intersect.Intersection.BrepBrep(
                        item, scaledItem, tolerance, out crv, out pt);

                // A face that does not intersect adds nothing. A curve that MakeClosed cannot
                // close is skipped without an error.
                if (isIntersect)
                {
                    //断面が複数生じている場合、Joinを行いうまくbrepが切り出せなくなるので、結合する。
                    var joinedCurves
                        = Rhino.Geometry.Curve.JoinCurves(crv);

                    foreach (var joinedCurve in joinedCurves)
                    {
                        //もし閉じていないなら、閉じる
                        if (joinedCurve.MakeClosed(tolerance))
                        {
                            Rhino.Geometry.Brep[] splittedBreps
                                = Rhino.Geometry.Brep.CreatePlanarBreps(joinedCurve, tolerance);
                            osuContactOutlineSurfaces.AddRange(splittedBreps);
                        }
                    }
                }
            }

            // At least one outline is needed to go on.
            if (osuContactOutlineSurfaces.Count == 0) throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerGetContactSurfaceError"));

            #region 穂部材の表面形状を取得する

            result = new List<Brep>();

            foreach (var outlineBrep in osuContactOutlineSurfaces)
            {
                // 外輪郭面のBrepのコピーを取得する
                Brep resultBrep = outlineBrep.Duplicate() as Brep;

                // 穂方接触面の法線単位ベクトルを求める
                List<Transform> result_matrix = FingerPayloadHelpers.OrientSurface(resultBrep);
                // result_matrix[0] lays the outline flat on world XY and moves the corner of its
                // bounding box to the origin. result_matrix[1] undoes this at the end.
                resultBrep.Transform(result_matrix[0]);

                // 外輪郭面の輪郭線を時計回りに並び替えて外輪郭面の長辺を取得する
                var result_outlines_curve
                    = resultBrep.DuplicateNakedEdgeCurves(true, false);

                // Naked outer edges are sorted by length in descending order. The start of the
                // longest edge becomes the origin, and its direction is turned onto +X.
                var result_sortResult
                    = result_outlines_curve.OrderBy(
                        outline => outline.GetLength()).ToList().Reverse<Curve>().ToList();
                Vector3d result_toOrigin
                    = new Vector3d(-result_sortResult[0].PointAtStart);
                Vector3d result_longEdgeDirection
                    = new Vector3d(result_sortResult[0].PointAtEnd - result_sortResult[0].PointAtStart);

                // 外輪郭面のサーフェスをXY平面と平行にする (長辺がX軸に平行)
                Transform result_planeToPlaneTransformation = Transform.Rotation(
                    result_longEdgeDirection, Vector3d.XAxis, Point3d.Origin);
                // Clearing M12 and M21 and setting M22 to 1 stops the rotation from mixing Y and Z
                // and leaves Z unscaled. The inverse rotation further down gets the same edits, so
                // the two stay a matching pair.
                result_planeToPlaneTransformation.M12 = 0;
                result_planeToPlaneTransformation.M21 = 0;
                result_planeToPlaneTransformation.M22 = 1;

                resultBrep.Translate(result_toOrigin);
                resultBrep.Transform(result_planeToPlaneTransformation);

                // 新しくできたBREPの重心の座標
                Point3d result_centroid = AreaMassProperties.Compute(resultBrep).Centroid;

                // If the outline lies mostly below the X axis, it is mirrored across the XZ plane
                // so that the body sits on the +Y side. The later bottom/top split relies on this.
                // The same mirror is applied again before the rectangles are moved back.
                if (result_centroid.Y < 0)
                {
                    // mirrorさせる
                    Rhino.Geometry.Transform mirror
                        = Rhino.Geometry.Transform.Mirror(
                            new Point3d(0, 0, 0), new Vector3d(0, 1, 0));
                    resultBrep.Transform(mirror);
                }

                // Brepに穴があいていた場合の処理
                if (resultBrep.DuplicateNakedEdgeCurves(false, true).Length != 0)
                {
                    // Inner naked edges mean the face has a hole, and such faces are rejected.
                    throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerHoleInContactSurfaceError"));
                }

                #region Brepの内部の穴がない外側のカーブを取得し、上底と下底を取得する

                Curve[] outlines = resultBrep.DuplicateNakedEdgeCurves(true, false);
                var YBigLines = new List<Curve>(); // Yが大きい側の線
                var YSmallLines = new List<Curve>(); // Yが小さい側の線

                // Only edges whose ends differ in Y by less than modelAbsoluteTolerance are kept,
                // so slanted and vertical edges are dropped. Edges with both ends near Y = 0
                // become bottom lines, and every other horizontal edge becomes a top line. Both
                // are turned, if needed, so that X rises from start to end.
                foreach (Curve outline in outlines)
                {
                    // 各輪郭線の両端点でYの差が極端に小さいか
                    if (System.Math.Abs(outline.PointAtStart.Y - outline.PointAtEnd.Y) < modelAbsoluteTolerance)
                    {
                        if (outline.PointAtStart.Y < modelAbsoluteTolerance)
                        {
                            if (outline.PointAtEnd.Y < modelAbsoluteTolerance)
                            {
                                if (outline.PointAtStart.X > outline.PointAtEnd.X)
                                {
                                    outline.Reverse();
                                }
                                YSmallLines.Add(outline);
                                continue;
                            }
                        }

                        // 時計回りになるように方向を設定する（今の所は）
                        if (outline.PointAtStart.X > outline.PointAtEnd.X)
                        {
                            outline.Reverse();
                        }
                        YBigLines.Add(outline);
                    }
                }
                // A face with no bottom or no top horizontal edge cannot be divided into
                // rectangles.
                if (YBigLines.Count == 0 || YSmallLines.Count == 0)
                    throw new Exception("部材の接面が適切な形状ではありません。");

                // 各輪郭線（YBIGLINES,YsmallLines）の始点位置をソートする
                YBigLines = YBigLines.OrderBy(c => c.PointAtStart.X).ToList();
                YSmallLines = YSmallLines.OrderBy(c => c.PointAtStart.X).ToList();

                #endregion Brepの内部の穴がない外側のカーブを取得し、上底と下底を取得する

                #region YsmallLinesを、YBigLinesを参照して、新しく分割し、各単位毎にBrepを作成する

                var YsmallLinesBrep = new List<Brep>();

                // YsmallLinesを並び替えた数分だけFor文
                for (int i = 0; i < YSmallLines.Count; i++)
                {
                    // YsmallLinesのi番目の始点・終点の一つ目のXの値（整数値になる、外輪郭面が必ず平行四辺形のため）
                    double startLength_YsmallLines = YSmallLines[i].PointAtStart.X;
                    double endLength_YsmallLines = YSmallLines[i].PointAtEnd.X;

                    // YbigLinesの数分だけ繰り返し、条件に合致するかを調べる。
                    // ただし、下底は除外する。
                    for (int j = 0; j < YBigLines.Count; j++)
                    {
                        // Top edges with both ends below osuThickness are skipped, so only edges
                        // at or above the panel thickness make rectangles.
                        if (YBigLines[j].PointAtStart.Y < osuThickness - modelAbsoluteTolerance &&
                            YBigLines[j].PointAtEnd.Y < osuThickness - modelAbsoluteTolerance)
                        {
                            continue;
                        }
                        else
                        {
                            // YBigLinesのj番目の始点・終点の一つ目のXの値（整数値になる、外輪郭面が必ず平行四辺形のため）
                            double startLength_YBigLines = YBigLines[j].PointAtStart.X;
                            double endLength_YBigLines = YBigLines[j].PointAtEnd.X;

                            // Segments that do not overlap in X, or only touch at one point, bound
                            // no face.
                            if (Math.Min(endLength_YsmallLines, endLength_YBigLines) - Math.Max(startLength_YsmallLines, startLength_YBigLines) <= modelAbsoluteTolerance)
                                continue;

                            // YsmallLinesのi番目の始点・終点の一つ目のXの値の比較を行う。
                            if ((startLength_YsmallLines <= startLength_YBigLines) &&
                                (endLength_YsmallLines <= endLength_YBigLines))
                            {
                                Rectangle3d rect = new Rectangle3d(new Plane(
                                    new Point3d(startLength_YBigLines, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                    endLength_YsmallLines - startLength_YBigLines, osuThickness);
                                // The four branches choose the larger start and the smaller end.
                                YsmallLinesBrep.Add(Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(), tolerance)[0]);
                            }
                            else if ((startLength_YsmallLines <= startLength_YBigLines) &&
                                (endLength_YsmallLines > endLength_YBigLines))
                            {
                                Rectangle3d rect = new Rectangle3d(new Plane(
                                    new Point3d(startLength_YBigLines, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                    endLength_YBigLines - startLength_YBigLines, osuThickness);
                                YsmallLinesBrep.Add(Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(), tolerance)[0]);
                            }
                            else if ((startLength_YsmallLines > startLength_YBigLines) &&
                                (endLength_YsmallLines <= endLength_YBigLines))
                            {
                                Rectangle3d rect = new Rectangle3d(new Plane(
                                    new Point3d(startLength_YsmallLines, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                    endLength_YsmallLines - startLength_YsmallLines, osuThickness);
                                YsmallLinesBrep.Add(Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(), tolerance)[0]);
                            }
                            else if ((startLength_YsmallLines > startLength_YBigLines) &&
                                (endLength_YsmallLines > endLength_YBigLines))
                            {
                                Rectangle3d rect = new Rectangle3d(new Plane(
                                    new Point3d(startLength_YsmallLines, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                    endLength_YBigLines - startLength_YsmallLines, osuThickness);
                                YsmallLinesBrep.Add(Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(), tolerance)[0]);
                            }
                        }
                    }
                }

                #endregion YsmallLinesを、YBigLinesを参照して、新しく分割し、各単位毎にBrepを作成する

                // 移動
                Vector3d result_fromOrigin
                    = new Vector3d(result_sortResult[0].PointAtStart);

                // サーフェスのtransofrmの逆の処理を行う
                Rhino.Geometry.Transform inverseMatrix
                    = Rhino.Geometry.Transform.Rotation(
                        new Vector3d(1, 0, 0), result_longEdgeDirection, new Point3d(0, 0, 0));
                // Mirrors the M12/M21/M22 edits made to the forward rotation.
                inverseMatrix.M12 = 0;
                inverseMatrix.M21 = 0;
                inverseMatrix.M22 = 1;

                foreach (Brep brep in YsmallLinesBrep)
                {
                    if (brep != null)
                    {
                        if (result_centroid.Y < 0)
                        {
                            // mirrorさせる
                            Transform mirror
                                = Transform.Mirror(new Point3d(0, 0, 0), new Vector3d(0, 1, 0));
                            brep.Transform(mirror);
                        }
                        brep.Transform(inverseMatrix);
                        brep.Translate(result_fromOrigin);
                        brep.Transform(result_matrix[1]);
                        result.Add(brep);
                    }
                }
            }

            #endregion 穂部材の表面形状を取得する

            // No rectangle survived the overlap tests on any outline.
            if (result.Count == 0)
            {
                throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerGetContactSurfaceError"));
            }

            return result;
        }

        /// <summary>
        /// 穂表面形状から穂の幅と奥行きを取得する
        /// </summary>
        private void GetOsuWidthsDepth()
        {
            List<double> osuWidthList = new List<double>();
            List<double> osuDepthList = new List<double>();
            List<Point3d> osuReferencePointList = new List<Point3d>();
            List<Vector3d> osuWidthVectorList = new List<Vector3d>();
            List<Vector3d> osuDepthVectorList = new List<Vector3d>();
            List<int> shortageIndexList = new List<int>();

            // Edges of each rectangular face are sorted by length in descending order. For a face
            // longer than it is deep, the two longest edges are the opposite long sides, so the
            // distance between their midpoints is the depth.
            for (int i = 0; i < _osuHozoSurfaces.Count; i++)
            {
                List<Curve> outlines
                    = _osuHozoSurfaces[i].DuplicateEdgeCurves().ToList();

                // 幅方向辺のカーブを長辺、奥行き方向カーブを短辺とする。
                outlines = outlines.OrderBy(edge => edge.GetLength()).Reverse().ToList();

                double osuWidth = outlines[0].GetLength();
                Point3d midpoint1 = (outlines[0].PointAtStart + outlines[0].PointAtEnd) * 0.5;
                Point3d midpoint2 = (outlines[1].PointAtStart + outlines[1].PointAtEnd) * 0.5;
                double osuDepth = midpoint1.DistanceTo(midpoint2);

                // Only faces at least minimumOsuWidth wide are measured. Narrower faces are marked
                // here and removed afterwards.
                if (osuWidth >= minimumOsuWidth)
                {
                    Point3d referencePoint = outlines[0].PointAtStart;
                    Vector3d osuWidthVector =
                        new Vector3d(outlines[0].PointAtEnd - referencePoint);
                    osuWidthVector.Unitize();
                    // Dividing the vector between the midpoints by osuDepth makes it a unit vector
                    // that points from the reference edge across the face.
                    Vector3d osuDepthVector =
                        new Vector3d((midpoint2 - midpoint1) / osuDepth);
                    osuWidthList.Add(osuWidth);
                    osuDepthList.Add(osuDepth);
                    osuReferencePointList.Add(referencePoint);
                    osuWidthVectorList.Add(osuWidthVector);
                    osuDepthVectorList.Add(osuDepthVector);
                }
                else
                {
                    shortageIndexList.Add(i);
                }
            }

            // If every face is too narrow, nothing is left, so the method throws.
            if (shortageIndexList.Count == _osuHozoSurfaces.Count)
            {
                throw new Exception(TalvidorToolsPlugin.GetLocalizedString("FingerWidthError"));
            }

            // Removal goes in descending index order so that each earlier RemoveAt does not shift
            // an index still waiting to be removed.
            var sortResult
                = shortageIndexList.OrderBy(x => -x);

            foreach (var shortageIndex in sortResult)
            {
                _osuHozoSurfaces.RemoveAt(shortageIndex);
            }

            // After the removal, these lists and _osuHozoSurfaces have the same length and the
            // same order, which the subclasses index in parallel.
            _osuWidthList = osuWidthList;
            _osuDepthList = osuDepthList;
            _osuReferencePointList = osuReferencePointList;
            _osuWidthVectorList = osuWidthVectorList;
            _osuDepthVectorList = osuDepthVectorList;

            var maxFingerNumList = new List<int>();
            foreach (var width in _osuWidthList)
            {
                // The maximum count is floor((width / minimumFingerWidth − 1) / 2). With thickness
                // 10 and width 75, this is floor((7.5 − 1) / 2) = 3. At the minimum width of 30 it
                // is floor((3 − 1) / 2) = 1, so every face that is kept allows at least 1.
                maxFingerNumList.Add((Convert.ToInt32(Math.Floor((width / minimumFingerWidth - 1) / 2))));
            }
            _maxFingerNumList = maxFingerNumList;
        }

        #endregion サブメソッド

        #region 抽象化メソッド

        /// <summary>
        /// 仕口部分のフィンガーの数を取得する
        /// </summary>
        protected abstract List<int> GetDefaultFingerCounts();

        /// <summary>
        /// 現在のフィンガーの数（FingerNumProperty）からフィンガーの幅を計算し、Doubleのリストを生成する。
        /// </summary>
        protected abstract List<double> CulcFingerWidthList();

        #endregion 抽象化メソッド

        #endregion メソッド
    }
}
