/*
 * Finds where two planar, closed boards touch and measures the rectangular tab areas on which a
 * finger joint is built. Measure checks the boards and then does four things. It finds the osu
 * faces lying against mesu and picks mesu's largest face parallel to them. It intersects the two
 * into overlap regions and flattens each region to cut rectangles of board height between its
 * level bottom and top edges. It maps these back and records each tab's width, depth, frame and
 * maximum finger count in index-aligned list fields. Every stage reports failure through
 * errorCode. Only with code 0 does Run call the virtual GetFingerWidthList and MakeAll, which do
 * nothing here.
 */
using AlvoZo.Alignment;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoZo.Joint
{
    /// <summary>
    /// Results live in public fields filled in the order Measure runs its steps. The list fields
    /// are created once and only appended to, so measuring twice on one instance adds a second set
    /// of entries.
    /// </summary>
    public class FingerBaseJoint
    {

        // インスタンス化の際に定義する
        public RhinoDoc doc;
        /// <summary>
        /// Null when the instance is built from the Brep overload.
        /// </summary>
        public ObjRef osuRef;
        public ObjRef mesuRef;
        /// <summary>
        /// Measure calls MergeCoplanarFaces on this Brep object itself, so the Brep that was passed
        /// in or read from the reference is changed.
        /// </summary>
        public Brep osu;
        public Brep mesu;
        public Brep generatedOsu;
        public Brep generatedMesu;
        public double offset;
        public double mill;
        /// <summary>
        /// Used in the flattened tab frame to decide which edges are level, which lie on the base
        /// line and whether two edges overlap in X.
        /// </summary>
        public double modelAbsoluteTolerance;

        //定数
        public double tolerance;     // 交差判定 0.1[mm]以下
        /// <summary>
        /// In degrees; GetMesuContactSurfaces converts it with π/180, so 0.1 becomes a bar of
        /// cos(0.1°) ≈ 0.9999985 on the normals' dot product.
        /// </summary>
        public double tolerance_angle;   // 法線判定 0.1[deg]以下

        //関数内で処理する
        public double osuThickness;             // 天板側の板厚
        public double mesuThickness;             // 皿板側の板厚

        /// <summary>
        /// Set to three times osuThickness in Measure; tab areas narrower than this are dropped in
        /// GetOsuWidthsDepth.
        /// </summary>
        public double minimumOsuWidth;           // 突起の最小幅
        /// <summary>
        /// Set equal to osuThickness and used as the divisor for the maximum finger count.
        /// </summary>
        public double minimumFingerWidth;       // 指の最小幅

        /// <summary>
        /// After GetOsuWidthsDepth only the tabs wide enough remain, and index i here matches index
        /// i in the width, depth, point and vector lists below.
        /// </summary>
        public List<Brep> osuHozoSurfaces;    // 突起数のリスト
        public List<double> osuWidthList = new List<double>();
        public List<double> osuDepthList = new List<double>();
        public List<Point3d> osuReferencePointList = new List<Point3d>();
        public List<Vector3d> osuWidthVectorList = new List<Vector3d>();
        public List<Vector3d> osuDepthVectorList = new List<Vector3d>();

        /// <summary>
        /// Taken from the first tab surface and turned to point out of osu.
        /// </summary>
        public Vector3d osuNormalVector;
        public Vector3d mesuNormalVector;

        /// <summary>
        /// One entry per kept tab, in the same order as osuWidthList.
        /// </summary>
        public List<int> maxFingerNumList = new List<int>();        // 突起数の最大数リスト
        public List<int> fingerNumList = new List<int>();        // 突起数リスト
        public List<double> fingerWidthList = new List<double>();        // 指の幅リスト
        public double fingerLength;             // 指の長さ

        /// <summary>
        /// Also set to 5 when no tab area is wide enough, and to 6 when no tab area is found.
        /// </summary>
        public int errorCode;                   // 0:正常終了 1:干渉エラー 2:法線エラー 3:箱型でないエラー

        // コンストラクタ
        public FingerBaseJoint(ObjRef osuRef, ObjRef mesuRef, double offset, double mill, RhinoDoc doc)
        {
            // Both references must point at Breps; the as cast leaves the field null for any other
            // geometry.
            osu = osuRef.Geometry() as Brep;
            mesu = mesuRef.Geometry() as Brep;
            this.osuRef = osuRef;
            this.mesuRef = mesuRef;
            this.offset = offset;
            this.mill = mill;
            this.doc = doc;
            // The same 0.1 serves as the boolean and offset tolerance, the distance by which faces
            // are thickened to probe contact, and the coplanar merge tolerance.
            tolerance = 0.1;
            tolerance_angle = 0.1;
            errorCode = 0;
            // Read once here; later changes to the document's tolerance do not reach this
            // instance.
            modelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
        }

        /// <summary>
        /// For callers without object references: doc, osuRef and mesuRef stay null and the caller
        /// supplies the tolerance, so GetThickness hands a null document to CancelObjectRotation.
        /// </summary>
        public FingerBaseJoint(Brep osuBrep, Brep mesuBrep, double offset, double mill, double modelAbsoluteTolerance)
        {
            osu = osuBrep;
            mesu = mesuBrep;
            this.osuRef = null;
            this.mesuRef = null;
            this.offset = offset;
            this.mill = mill;
            this.doc = null;
            tolerance = 0.1;
            tolerance_angle = 0.1;
            errorCode = 0;
            this.modelAbsoluteTolerance = modelAbsoluteTolerance;
        }

        // 両方の板が平面で構成されているかチェック
        private void CheckIsBrepPlanar()
        {
            // Either board failing sets code 3. The code is only ever set here, never cleared, so
            // the closed check that follows cannot undo it.
            bool isOsuPlanar = TalvidorDesignToolsUtility.IsBrepPlanar(osu);
            bool isMesuPlanar = TalvidorDesignToolsUtility.IsBrepPlanar(mesu);
            if (!isOsuPlanar || !isMesuPlanar)
            {
                errorCode = 3;
            }
        }

        // 両方の板が閉じたソリッドかチェック
        private void CheckIsBrepClosed()
        {
            // IsSolid needs a closed Brep; an open board gets the same code 3 as a curved one, so
            // the dialog does not tell the two apart.
            bool isOsuSolid = osu.IsSolid;
            bool isMesuSolid = mesu.IsSolid;
            if (!isOsuSolid || !isMesuSolid)
            {
                errorCode = 3;
            }
        }


        // BrepをOrientするメソッド
        private List<Transform> OrientSurface(Brep input_brep)
        {
            // 戻り値
            List<Transform> TransformList = new List<Transform>();

            // Works on a duplicate so the caller's region stays where it is; only the two
            // transforms are returned.
            Brep copy = input_brep.Duplicate() as Brep;
            // Outer naked edges only, without inner loops, which for a planar region are its
            // boundary.
            Curve[] edges = copy.DuplicateNakedEdgeCurves(true, false);

            // 回転方向
            Vector3d longestDirection = Vector3d.Zero;
            Vector3d longestStart = Vector3d.Zero;
            double longestLength = -1; // 一番長いエッジを保存

            foreach (Curve crv in edges)
            {
                // A straight edge becomes one segment, so on a polygonal region the longest
                // segment is its longest straight edge; curved edges are split at 0.01 tolerance.
                PolylineCurve plCrv = crv.ToPolyline(0.01, 0.01, 0.1, 100000000);
                for (int j = 0; j < plCrv.PointCount - 1; j++)
                {
                    Point3d pt1 = plCrv.Point(j);
                    Point3d pt2 = plCrv.Point(j + 1);
                    double segmentLength = pt1.DistanceTo(pt2);
                    if (longestLength < segmentLength)
                    {
                        longestLength = segmentLength;
                        longestDirection = new Vector3d(pt2 - pt1);
                        longestDirection.Unitize();
                        longestStart = new Vector3d(pt1);
                    }
                }
            }

            // The normal at parameter (0.5, 0.5) of the first surface sets the plane; on a single
            // planar face every point gives the same direction.
            Vector3d normal = copy.Surfaces[0].NormalAt(.5, .5);
            normal.Unitize(); // お作法です

            //オブジェクトの回転方向と法線ベクトルの外積を計算
            Vector3d rotationVec = Vector3d.CrossProduct(normal, longestDirection);
            rotationVec.Unitize(); // 単位ベクトルへ変換

            //オブジェクトの重心を計算
            Point3d centroid = AreaMassProperties.Compute(copy).Centroid;

            //平面の定義
            Plane plane = new Plane(centroid, normal);

            //オリジン平面
            Point3d flatOrigin = new Point3d(centroid.X, centroid.Y, 0);
            Transform[] matrix = new Transform[2];
            // Lays the region into the world XY plane at height 0, keeping the centroid's X and Y.
            matrix[0] =
                Transform.PlaneToPlane(plane, new Plane(flatOrigin, Vector3d.XAxis, Vector3d.YAxis));

            copy.Transform(matrix[0]);

            // Corner 0 of this box, taken on the flattened copy, becomes the shift to the origin.
            Box box = TalvidorDesignToolsUtility.WrapBoundingBox(copy);

            // 逆変換用
            matrix[1] =
                Transform.PlaneToPlane(new Plane(flatOrigin, Vector3d.XAxis, Vector3d.YAxis), plane) *
                Transform.Translation(new Vector3d(box.GetCorners()[0]));
            // Rhino applies A * B as B first. matrix[0] now flattens and then subtracts corner c,
            // while matrix[1] adds c back and then unflattens. For a point p, matrix[1] applied to
            // P(p) − c gives P⁻¹(P(p)) = p, so the two are exact inverses.
            matrix[0] = Transform.Translation(-new Vector3d(box.GetCorners()[0])) * matrix[0];

            // Callers rely on index 0 being the forward map and index 1 its inverse.
            TransformList.Add(matrix[0]); // 原点に移動
            TransformList.Add(matrix[1]); // もとの位置に戻す
            return TransformList;
        }

        // Brepの高さを取得するメソッド
        private void GetThickness()
        {
            // 天板の高さを取得
            Brep tmp_osu = osu.Duplicate() as Brep;
            // Measured on duplicates so osu and mesu keep their placement; each thickness is the
            // height of a copy after CancelObjectRotation has run on it.
            CancelObjectRotation rotation_osu = new CancelObjectRotation(tmp_osu, null, null, this.doc);
            rotation_osu.Run();
            osuThickness = TalvidorDesignToolsUtility.GetBrepHeight(tmp_osu, false);


            // 皿板の高さを取得
            Brep tmp_mesu = mesu.Duplicate() as Brep;
            CancelObjectRotation rotation_mesu = new CancelObjectRotation(tmp_mesu, null, null, this.doc);
            rotation_mesu.Run();
            mesuThickness = TalvidorDesignToolsUtility.GetBrepHeight(tmp_mesu, false);
        }

        // 上側の主軸上の面を取得
        private List<Brep> GetOsuContactSurfaces()
        {
            // 干渉部分を算出
            Brep[] contact_solids = Brep.CreateBooleanIntersection(this.osu, this.mesu, tolerance);

            // 干渉がある場合はエラーを出力
            if (contact_solids != null && contact_solids.Length != 0) { errorCode = 1; return null; };


            // 返り値
            List<Brep> output_brep_list = new List<Brep>();

            // 天板1つのPolysurfaceをface毎に分割
            BrepFaceList faces_osu = (this.osu.Duplicate() as Brep).Faces;
            // Boards that share any volume already got code 1 above. Each face is thickened by
            // tolerance into a thin slab and intersected with mesu, so only faces lying within 0.1
            // of mesu give a non-empty result.
            foreach (BrepFace face_osu in faces_osu)
            {
                // 分割したfaceのPolySurfaceを分割せず取得
                Brep surface_osu = faces_osu.ExtractFace(face_osu.FaceIndex);
                // ExtractFace can return null; ToBrep is the fallback so every face is still
                // tested.
                if (surface_osu == null) surface_osu = face_osu.ToBrep();
                // 天版から分割したfaceを0.1[mm]外側にオフセット
                Brep[] split_surface_osu = { Brep.CreateFromOffsetFace(surface_osu.Faces[0], tolerance, 0, false, true) };

                // 外側にオフセットしたsurfaceとmesuの干渉部分を取得（面が存在していればcontact surface認定）
                Brep[] split_solid = Brep.CreateBooleanIntersection(split_surface_osu[0], this.mesu, tolerance);

                // A hit keeps the face before its offset, so the returned surfaces lie on osu
                // itself.
                if (split_solid != null && split_solid.Length != 0)
                {
                    // contact surfaceのリストに追加
                    output_brep_list.Add(surface_osu);
                }
            }
            // エラー出力
            if (output_brep_list.Count == 0) { errorCode = 1; return null; }

            // An empty result became code 1 with null above, so a returned list is never empty.
            return output_brep_list;

        }

        // 下側のcontact_surfaceを算出
        private Brep GetMesuContactSurfaces(List<Brep> osuContactSurfaces)
        {
            // 返り値
            List<Brep> outputBrepList = new List<Brep>();

            // Every osu contact face is tested against every mesu face; a mesu face is a candidate
            // when the 0.1 slab of the osu face intersects it.
            for (int i = 0; i < osuContactSurfaces.Count; i++)
            {
                List<Brep> contactSurfaces = new List<Brep>();
                // osu_contact_surface を 0.1 mm offset
                Brep offsetOsuFace = Brep.CreateFromOffsetFace(osuContactSurfaces[i].Faces[0], tolerance, 0, false, true);

                // 下側の板の集合を取得
                BrepFaceList faces_mesu = (mesu.Duplicate() as Brep).Faces;

                foreach (BrepFace face_mesu in faces_mesu)
                {
                    // 分割したfaceのPolySurfaceを分割せず取得
                    Brep surface_mesu = faces_mesu.ExtractFace(face_mesu.FaceIndex);
                    if (surface_mesu == null) surface_mesu = face_mesu.ToBrep();

                    // offsetOsuFaceと下側の分割したsurfaceが干渉するならば接触面として追加
                    Brep[] split_solid = Brep.CreateBooleanIntersection(offsetOsuFace, surface_mesu, tolerance);
                    if (split_solid != null && split_solid.Length != 0)
                    {
                        contactSurfaces.Add(surface_mesu);
                    }
                }

                // contact_surfaceたちから直交関係があるものだけを返す
                foreach (Brep contactSurface in contactSurfaces)
                {
                    Vector3d contact_surface_normal = contactSurface.Surfaces[0].NormalAt(.5, .5); // 単位ベクトルで出力
                    // The absolute dot product keeps both parallel and facing normals. Two faces
                    // pressed together have a dot product near −1 and pass, while a face at 90°
                    // gives 0 and is dropped.
                    if (Math.Abs(Vector3d.Multiply(osuContactSurfaces[i].Surfaces[0].NormalAt(.5, .5), contact_surface_normal)) >= Math.Cos(Math.PI * tolerance_angle / 180))
                    { // 指定の角度以内ならば、outputリストに追加
                        outputBrepList.Add(contactSurface);
                    }
                }
            }

            // 最も面積の大きいものをmesuContactSurfaceとしておく
            var mesuContactSurface = outputBrepList.OrderBy(brep => brep.GetArea()).Reverse().FirstOrDefault();

            // もし返り値が空だったらエラー
            if (mesuContactSurface == null) { errorCode = 2; return mesuContactSurface; }

            // When several faces qualify, only the one with the largest area is kept; a null
            // result comes with code 2.
            return mesuContactSurface;
        }

        // osu側の外する部分のsurfaceを作る
        private List<Brep> GetOsuHozoSurfaces(List<Brep> osuContactSurfaces, Brep mesuContactSurface)
        {
            // 返り値
            List<Brep> outputBrepList = new List<Brep>();
            // For each osu contact face, mesu's face is enlarged by 1% in its own plane and the
            // two are intersected. The curves are joined, closed within tolerance and filled as
            // planar regions that mark where the boards overlap.
            foreach(var tmp_osu_contact_surface in osuContactSurfaces)
            {
                // 中心線の引き方を考えて、上下2段ずつになる指を作ろうとすると、
                // 片方の段はmesuとosuを交差するように引かなければならない。
                // でもそうしちゃうとうまく中実になるように、ブーリアンで面を作れないから、
                // mesu側をちょっとだけ大きくする。

                Brep tmp_mesu_contact_surface = scaleSrf(mesuContactSurface);
                // A false return skips this face without adding a region.
                if (Rhino.Geometry.Intersect.Intersection.BrepBrep(
                    tmp_osu_contact_surface, 
                    tmp_mesu_contact_surface, 
                    0.1, 
                    out Curve[] contactCurves, 
                    out Point3d[] intersectionPts
                    ))
                {
                    Curve[] joinedContactCurves = Curve.JoinCurves(contactCurves);
                    foreach(Curve joinedCurve in joinedContactCurves)
                    {
                        // Curves that cannot be closed within tolerance give no region.
                        if (joinedCurve.MakeClosed(tolerance))
                        {
                            Brep[] planarBreps = Brep.CreatePlanarBreps(joinedCurve, tolerance);
                            outputBrepList.AddRange(planarBreps);
                        }
                    }
                }
            }

            // The dialog is shown here; Measure sets errorCode.
            if (outputBrepList.Count == 0) {
                // Only a dialog: errorCode stays 0 and Measure acts on the null return.
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerGetContactSurfaceError"),
                TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return null;
            }

            List<Brep> contactSurfaces = new List<Brep>();
            // Each overlap region is handled in a local frame. It is flattened with OrientSurface,
            // its longest edge is moved to the origin and turned onto +X, and it is mirrored if it
            // lies at negative Y. The region then sits above the X axis with that edge on Y = 0.
            foreach(var osuContactSurface in outputBrepList)
            {
                
                Brep thisSrf = osuContactSurface.Duplicate() as Brep;

                // orient水平
                List<Transform> matrixList = OrientSurface(thisSrf);
                thisSrf.Transform(matrixList[0]); // 平行・水平に設置
                // 最も長い辺をX軸に合わせる
                var sortedEdges = thisSrf.DuplicateNakedEdgeCurves(true, false).OrderBy(outline => outline.GetLength()).Reverse().ToList();
                // The edges are sorted on the flattened duplicate, so this edge and rotateTheLine
                // are in flattened coordinates, which the way back reuses.
                Vector3d locateToZero = new Vector3d(-(sortedEdges[0].PointAtStart));
                Vector3d rotateTheLine = new Vector3d(sortedEdges[0].PointAtEnd - sortedEdges[0].PointAtStart);
                Transform transformation = Transform.Rotation(
                    rotateTheLine, new Vector3d(1.0, 0.0, 0.0), new Point3d(0, 0, 0)
                    );
                // These three entries are overwritten with what a rotation about Z holds: no Y–Z
                // coupling and Z scale 1, so Z is left alone.
                transformation.M12 = 0;
                transformation.M21 = 0;
                transformation.M22 = 1;

                thisSrf.Translate(locateToZero);
                thisSrf.Transform(transformation);

                AreaMassProperties centroids = AreaMassProperties.Compute(thisSrf);
                Point3d centroid = centroids.Centroid;

                // Mirroring across the plane Y = 0 moves the region to the positive-Y side, which
                // the edge sorting below expects.
                if (centroid.Y < 0)
                {
                    // 左右が反転だから直さないといけない
                    Transform flipLaterally = Transform.Mirror(new Point3d(0, 0, 0), new Vector3d(0, 1, 0));
                    thisSrf.Transform(flipLaterally);
                }

                // エラー発生！
                if (thisSrf.DuplicateNakedEdgeCurves(false, true).Length != 0)
                {
                    // Inner naked edges mean a hole in the region; after this dialog the whole
                    // method returns null.
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerHoleInContactSurfaceError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return null;
                }

                // 変換方法：外周と、エッジを一緒に分割していく 最初はx, その後、は一つずつy方向に外周を平行移動していく
                Curve[] edgesAndOutlines = thisSrf.DuplicateNakedEdgeCurves(true, false);

                // 辺か外周に分ける
                List<Curve> baseEdges = new List<Curve>();
                List<Curve> upperEdges = new List<Curve>();

                // Only edges level in Y within modelAbsoluteTolerance count; sloped and vertical
                // edges are ignored. Level edges on Y = 0 are base edges and the rest upper edges,
                // and both are turned to run toward +X.
                foreach (var tmp_edge in edgesAndOutlines)
                {
                    if (Math.Abs(tmp_edge.PointAtStart.Y - tmp_edge.PointAtEnd.Y) < modelAbsoluteTolerance)
                    {
                        if (tmp_edge.PointAtStart.Y < modelAbsoluteTolerance && tmp_edge.PointAtEnd.Y < modelAbsoluteTolerance)
                        {
                            // 外周方向が逆向きのため反転
                            if (tmp_edge.PointAtStart.X > tmp_edge.PointAtEnd.X)
                            { tmp_edge.Reverse(); }

                            baseEdges.Add(tmp_edge);

                        }
                        else
                        {
                            // 外周方向が逆向きのため反転
                            if (tmp_edge.PointAtStart.X > tmp_edge.PointAtEnd.X)
                            { tmp_edge.Reverse(); }

                            upperEdges.Add(tmp_edge);
                        }

                    }
                }

                // A region without a level edge on the base line and above it gives no tab, and
                // this ends the whole method with null.
                if(baseEdges.Count==0 || upperEdges.Count == 0) {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerGetContactSurfaceError"),
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return null;
                }

                // Every pair is tested below, so sorting only sets the order of the tabs.
                baseEdges = baseEdges.OrderBy(c => c.PointAtStart.X).ToList();
                upperEdges = upperEdges.OrderBy(c => c.PointAtStart.X).ToList();




                // 交差検査
                List<Brep> tabSurfaces = new List<Brep>();
                // Each base edge is paired with each upper edge. A pair yields a rectangle from Y
                // = 0 to osuThickness over the X overlap [max of starts, min of ends], and the
                // four branches below are the four ways of picking that max and min. Example: base
                // 0..100 and upper 20..80 take the second branch and give X 20..80, a width of 60.
                for (int j = 0; j < baseEdges.Count; j++)
                {
                    // x方向の範囲を取得
                    double baseStart = baseEdges[j].PointAtStart.X;
                    double baseEnd = baseEdges[j].PointAtEnd.X;

                    for (int k = 0; k < upperEdges.Count; k++)
                    {
                        // Upper edges with both ends below osuThickness, less the tolerance, are
                        // skipped, so only level edges at or above the board's thickness bound a
                        // tab.
                        if (upperEdges[k].PointAtStart.Y < osuThickness - modelAbsoluteTolerance &&
                            upperEdges[k].PointAtEnd.Y < osuThickness - modelAbsoluteTolerance)
                        {
                            continue;
                        }

                        // 上辺のx方向の範囲を取得
                        double upperStart = upperEdges[k].PointAtStart.X;
                        double upperEnd = upperEdges[k].PointAtEnd.X;

                        // A base edge and an upper edge that do not overlap in X, or only touch
                        // at one point, bound no tab area.
                        if (Math.Min(baseEnd, upperEnd) - Math.Max(baseStart, upperStart) <= modelAbsoluteTolerance) continue;

                        // 交差判定
                        if (baseStart <= upperStart && baseEnd <= upperEnd)
                        {
                            // Upper edge starts later and the base ends first: span
                            // upperStart..baseEnd.
                            Rectangle3d rect = new Rectangle3d(
                                new Plane(
                                    new Point3d(upperStart, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                baseEnd - upperStart,
                                osuThickness
                                );

                            // Only the first Brep from the filled rectangle is taken.
                            tabSurfaces.Add(
                                Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(),
                                    tolerance
                                )[0]
                            );
                        }
                        else if (baseStart <= upperStart && baseEnd > upperEnd)
                        {
                            // Upper edge lies inside the base edge: span upperStart..upperEnd.
                            Rectangle3d rect = new Rectangle3d(
                                new Plane(
                                    new Point3d(upperStart, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                upperEnd - upperStart,
                                osuThickness
                                );
                            tabSurfaces.Add(
                                Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(),
                                    tolerance
                                )[0]
                                );
                        }
                        else if (baseStart > upperStart && baseEnd <= upperEnd)
                        {
                            // Base edge lies inside the upper edge: span baseStart..baseEnd.
                            Rectangle3d rect = new Rectangle3d(
                                new Plane(
                                    new Point3d(baseStart, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                baseEnd - baseStart,
                                osuThickness
                                );
                            tabSurfaces.Add(
                                Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(),
                                    tolerance
                                    )[0]
                                );
                        }
                        else if (baseStart > upperStart && baseEnd > upperEnd)
                        {
                            // Base starts later and the upper edge ends first: span
                            // baseStart..upperEnd.
                            Rectangle3d rect = new Rectangle3d(
                                new Plane(
                                    new Point3d(baseStart, 0, 0),
                                    new Vector3d(1, 0, 0),
                                    new Vector3d(0, 1, 0)),
                                upperEnd - baseStart,
                                osuThickness
                                );

                            tabSurfaces.Add(
                                Brep.CreatePlanarBreps(
                                    rect.ToPolyline().ToPolylineCurve(),
                                    tolerance
                                )[0]
                            );

                        }
                    }
                }
                // The way back runs in reverse order. The rectangle is mirrored again (a mirror is
                // its own inverse), then +X is rotated back onto rotateTheLine, the origin is
                // moved back to the edge start, and matrixList[1] undoes OrientSurface.
                Vector3d locateBack = new Vector3d(sortedEdges[0].PointAtStart);
                Transform rotateBack = Transform.Rotation(
                    new Vector3d(1.0, 0.0, 0.0), rotateTheLine, new Point3d(0, 0, 0)
                    );
                rotateBack.M12 = 0;
                rotateBack.M21 = 0;
                rotateBack.M22 = 1;

                foreach (var srf in tabSurfaces)
                {
                    if (srf != null)
                    {
                        
                        if (centroid.Y < 0)
                        {

                            Transform flipLaterally = Transform.Mirror(new Point3d(0, 0, 0), new Vector3d(0, 1, 0));
                            srf.Transform(flipLaterally);
                        }
                        srf.Transform(rotateBack);
                        srf.Translate(locateBack);
                        srf.Transform(matrixList[1]);// 最初においた時の姿勢に戻す

                        contactSurfaces.Add(srf);
                    }
                }
            }
            // Tab rectangles from all regions in board space, in one list; it is empty when no
            // pair overlapped, which Measure turns into code 6.
            return contactSurfaces;
        }

        // osu_surfaceから、突起数と突起そのものを算出する
        private void GetOsuWidthsDepth()
        {
            // Indices of tabs too narrow to use, removed after the loop.
            List<int> dellist = new List<int> { };

            for (int j = 0; j < osuHozoSurfaces.Count; j++)
            {
                // On a tab rectangle the two longest edges are its long sides. Width is their
                // length and depth is the distance between their midpoints, so a 60 × 18 tab gives
                // width 60 and depth 18. A tab narrower than its height is always under
                // minimumOsuWidth and dropped.
                List<Curve> outline = osuHozoSurfaces[j].DuplicateEdgeCurves().ToList();
                outline = outline.OrderBy(edge => edge.GetLength()).Reverse().ToList();
                double width = outline[0].GetLength();
                Point3d point1 = (outline[0].PointAtStart + outline[0].PointAtEnd) * 0.5;
                Point3d point2 = (outline[1].PointAtStart + outline[1].PointAtEnd) * 0.5;
                double depth = point1.DistanceTo(point2);
                // With osuThickness 18 the minimum is 54, so the 60-wide tab is kept and a 50-wide
                // one dropped.
                if (width >= minimumOsuWidth)
                { // この条件より長かったら

                    // The start of the long side and two unit vectors form the tab's local frame:
                    // one along the long side and one across to the opposite side.
                    Point3d referencePoint = outline[0].PointAtStart;
                    Vector3d widthVector = new Vector3d(outline[0].PointAtEnd - referencePoint);
                    widthVector.Unitize();
                    Vector3d depthVector = new Vector3d((point2 - point1) / depth);

                    // These lists grow only for kept tabs, so after the removal below their
                    // indices match osuHozoSurfaces.
                    osuWidthList.Add(width);
                    osuDepthList.Add(depth);

                    // 基準点，横方向ベクトル，縦方向ベクトル
                    osuReferencePointList.Add(referencePoint);
                    osuWidthVectorList.Add(widthVector);
                    osuDepthVectorList.Add(depthVector);

                }
                else { dellist.Add(j); }
            }

            // 突起が一つもなかったらエラー
            if (dellist.Count == osuHozoSurfaces.Count)
            {
                // When every tab is too narrow, code 5 is set and osuHozoSurfaces is left
                // unchanged.
                errorCode = 5;
                return;
            }

            // リストの後ろから逆順に削除することで、エラーテーブルのズレを吸収
            foreach (int del in dellist.OrderBy(x => -x))
            {
                // Removing the highest index first keeps the lower indices still waiting in
                // dellist valid.
                osuHozoSurfaces.RemoveAt(del);
            }

            // 指の最大数を取得
            foreach (double w in osuWidthList)
            {
                // The count is floor((w / minimumFingerWidth − 1) / 2). With w = 60 and finger
                // width 18 this is floor(1.17) = 1. Since w is at least three finger widths, the
                // result is at least 1.
                maxFingerNumList.Add(Convert.ToInt32(Math.Floor((w / minimumFingerWidth - 1) / 2)));

            }
        }

        // 変数の受け渡し
        private void Measure()
        {
            // Runs first, so a board face split into coplanar pieces counts as one face in the
            // contact and tab steps.
            osu.MergeCoplanarFaces(tolerance);
            mesu.MergeCoplanarFaces(tolerance);
            //実行するメソッドを記述

            //箱がちゃんと長方３体かのチェック
            CheckIsBrepPlanar();
            CheckIsBrepClosed();

            // Each stage is followed by a check of errorCode: the code that stage sets gets its
            // dialog, and any nonzero code stops measuring.
            if (errorCode != 0) // 箱チェックに引っかかった場合は終了
            {
                switch (errorCode)
                {
                    case 3: Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerPlanarSolidError"),
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                        break;
                }
                return;
            }

            //厚みを計算する
            GetThickness();

            // 最小のウィドスを決定（これより狭い部分は作成しない）
            minimumOsuWidth = osuThickness * 3;
            // Both minimums come from osu's thickness: a tab needs three thicknesses of width, a
            // finger one.
            minimumFingerWidth = osuThickness; // パラメタ（現在取りうる最小値）

            // 天板の接触surfacesを取得
            List<Brep> osuContactSurfaces = GetOsuContactSurfaces();
            if (errorCode != 0) // 接触面がなかったらエラー
            {
                switch (errorCode)
                {
                    case 1: Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerContactError"),
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                        break;
                }
                return;
            }

            // 皿板の接触面のうち直交方向をもつsurfaceを取得
            Brep mesuContactSurface = GetMesuContactSurfaces(osuContactSurfaces);
            if (errorCode != 0) // 直行面がなかったらエラー
            {
                switch (errorCode)
                {
                    case 2: Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerOrthogonalError"),
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                        break;
                }
                return;
            }

            //法線ベクトル(共通)
            mesuNormalVector = mesuContactSurface.Surfaces[0].NormalAt(.5, .5);

            // 天板突起の作成準備
            // 突起部分のsurfaceを取得
            osuHozoSurfaces = GetOsuHozoSurfaces(osuContactSurfaces, mesuContactSurface);

            // A null result from GetOsuHozoSurfaces has shown its dialog already; both end measuring.
            if (osuHozoSurfaces == null || osuHozoSurfaces.Count == 0)
            {
                // Null means GetOsuHozoSurfaces already showed its dialog; an empty list gets one
                // here. Both end with code 6.
                if (osuHozoSurfaces != null)
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerGetContactSurfaceError"),
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                errorCode = 6;
                return;
            }

            // 法線ベクトルを求める
            osuNormalVector = osuHozoSurfaces[0].Surfaces[0].NormalAt(.5, .5);
            // A normal taken at a surface's midpoint may point either way; the local function
            // turns each one out of its own board.
            osuNormalVector = _CheckVectorDirection(osuNormalVector, osuHozoSurfaces[0], osu);
            mesuNormalVector = _CheckVectorDirection(mesuNormalVector, mesuContactSurface, mesu);

            // 幅をチェック
            GetOsuWidthsDepth();
            if (errorCode != 0) // エラーチェック
            {
                switch (errorCode)
                {
                    case 5: Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("FingerWidthError"),
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                        break;
                }
                return;
            }

            // 法線ベクトルが板の外側を向くように揃える
            Vector3d _CheckVectorDirection(Vector3d normalVector, Brep contactSurface, Brep sheet)
            {
                // The test point lies one model unit from the face's centroid along the unit
                // normal. If it falls inside the board, the normal pointed inward and is negated,
                // which requires the board to reach more than one unit from the face.
                Point3d testPoint = AreaMassProperties.Compute(contactSurface).Centroid + normalVector;
                if (sheet.IsPointInside(testPoint, tolerance, true))
                {
                    normalVector *= -1;
                }
                return normalVector;
            }
        }

        /// <summary>
        /// Empty here; Run calls it only after Measure leaves code 0, before MakeAll.
        /// </summary>
        public virtual void GetFingerWidthList() { }

        /// <summary>
        /// Run ignores the returned value.
        /// </summary>
        public virtual bool MakeAll() { return true; }

        public void RunGetosuHozoSurfaces()
        {
            // Only measures. An exception is caught and reported as one localized line, and
            // errorCode keeps whatever Measure had set.
            try { Measure(); }
            catch (Exception)
            {
                RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("FingerUnexpectedError"));
            }
        }

        /// <summary>
        /// Unlike RunGetosuHozoSurfaces, exceptions from Measure or the overrides reach the caller.
        /// </summary>
        public void Run()
        {
            // モデル生成
            Measure();
            // 振り分け
            if (errorCode == 0)
            {
                GetFingerWidthList();
                MakeAll();
            }
        }

        // Util
        private Brep scaleSrf(Brep surface)
        {
            // Works on a duplicate. It scales by 1.01 along the plane's X and Y axes and by 1
            // along the normal, about the centroid. A 100 × 50 face becomes 101 × 50.5, reaching
            // 0.5 and 0.25 past each side.
            AreaMassProperties massProperties = AreaMassProperties.Compute(surface);
            Point3d centroidPoint = massProperties.Centroid;
            Vector3d surfaceNormal = surface.Surfaces[0].NormalAt(0.5, 0.5);

            Transform transform = Transform.Scale(
                new Plane(centroidPoint, surfaceNormal), 1.01, 1.01, 1);

            var surfaceDuplicatedBrep = surface.DuplicateBrep();
            surfaceDuplicatedBrep.Transform(transform);

            return surfaceDuplicatedBrep;
        }
    }
}
