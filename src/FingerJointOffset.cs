/*
 * Shifts selected edges of a part's outline by a set distance and then rebuilds faces or solids
 * from the result. An edge is selected when it is about as long as the material thickness and ends
 * in a near-square corner. RunFingerJointOffset drives the path: it takes the part's face (the
 * bottom face in 3D mode) and turns its outlines into closed point lists. It then codes every
 * vertex, measures every edge, moves the qualifying edges in OffsetJointSides and, in 3D mode,
 * extrudes the new faces in GetIntersection. The vector helpers read X and Y only and ignore Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;


namespace AlvoZo
{
    /// <summary>
    /// フィンガージョイントで接合しやすくなるようにオフセットする関数
    /// 面外で指を分けて接合する際に使ったオフセット関数
    /// </summary>
    class FingerJointOffset
    {
        /// <summary>
        /// originalSrf is duplicated in the constructor, so it keeps the input shape after surface
        /// is replaced by the bottom face. GetIntersection takes its height and boolean target from
        /// originalSrf.
        /// </summary>
        public Brep originalSrf, surface;
        /// <summary>
        /// True by default. When true, GetIntersection extrudes each face by the input's world-Z
        /// height. When false, it extrudes through a 1000-unit span and trims the result against
        /// originalSrf.
        /// </summary>
        public bool isSimpleExtrusion = true;
        /// <summary>
        /// An edge qualifies only when its length is within 10 percent of thickness, and
        /// offsetLength is how far it then moves. mill and segments are only passed on to
        /// FabFillet.
        /// </summary>
        public double mill, thickness, offsetLength;
        public int segments;
        public RhinoDoc doc;
        public int cornerType;
        public bool is2D;
        public FingerJointOffset(Brep _surface, double _mill, int _segments, double _thickness, double _offsetLength, RhinoDoc _doc, bool _is2D)
        {
            originalSrf = _surface.DuplicateBrep();
            surface = _surface;
            mill = _mill;
            segments = _segments;
            thickness = _thickness;
            offsetLength = _offsetLength;
            is2D = _is2D;
            doc = _doc;
        }


        /// <summary>
        /// Returns the reshaped planar faces in 2D mode or the joined solids in 3D mode. A null
        /// from a step becomes an empty list. Corner codes and edge lengths are computed once, from
        /// the unmoved points.
        /// </summary>
        public List<Brep> RunFingerJointOffset()
        {
            FilletType type = FilletType.A;
            // FabFillet supplies the bottom face, the per-outline codes from SortCurveInEx and the
            // point lists from Polyline2Points.
            FabFillet fabfillet = new FabFillet(surface, mill, segments, type, doc, true);
            if (!is2D)
            {
                surface = fabfillet.GetBottomSurface(surface);
            }

            // 物体の角を検出する。
            List<PolylineCurve> polyCurves = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(surface, true, true);
            // Holds one code per polyline, in the same order as polyCurves. OffsetJointSides
            // reshapes only outlines whose code is 0.
            List<int> curveIndexExteriorOrInterior = fabfillet.SortCurveInEx(polyCurves);


            // アウトラインの点を配列化する。
            List<List<Point3d>> pointsList = fabfillet.Polyline2Points(polyCurves);

            // 入り組みの値を入れる配列を生成する。
            List<List<int>> dezumiirizumiList = MakeIrizumiDezumiList(pointsList, curveIndexExteriorOrInterior);

            // 距離の情報を配列化する。
            // distanceList[ポリラインのカウント]=[ポイントのカウントごとの距離の配列]
            List<List<double>> distanceList = DistanceList(pointsList);

            // フィンガージョイント処理
            Brep[] baseBreps = OffsetJointSides(pointsList, dezumiirizumiList, curveIndexExteriorOrInterior, distanceList);
            if (!is2D && baseBreps != null)
            {
                baseBreps = GetIntersection(baseBreps);
            }

            // A failed face or boolean gives an empty list, which leaves the part unchanged.
            return baseBreps?.ToList() ?? new List<Brep>();
        }

        /// <summary>
        /// Turns each planar face into a closed solid. Its naked edges, including the edges of
        /// holes, are swept into side walls, the face is one cap and a copy moved by the same
        /// vector is the other. Everything is then joined at 0.01 tolerance. The input breps are
        /// moved in place.
        /// </summary>
        Brep[] GetIntersection(Brep[] baseBreps)
        {
            List<Brep> breps = new List<Brep>();
            foreach (var brep in baseBreps)
            {
                Vector3d vec = brep.Surfaces[0].NormalAt(0.5, 0.5);
                vec.Unitize();

                if (!isSimpleExtrusion)
                {
                    // Moving the face back by half of the 1000-unit vector centres the slab on the
                    // original plane, 500 units to each side, before the boolean trims it.
                    vec *= 1000.0;
                    brep.Translate(-vec * 0.5);
                }
                else
                {

                    Box boundingBox = new Box();
                    // The extrusion length is the height of originalSrf's world-aligned box, taken
                    // opposite the face normal. A part 18 units tall gives an 18-unit slab.
                    originalSrf.GetBoundingBox(Plane.WorldXY, out boundingBox);
                    double z_length = boundingBox.Z.Length;

                    vec *= -z_length;
                }

                // 押し出す
                Curve[] edges = brep.DuplicateNakedEdgeCurves(true, true);
                foreach (var edge in edges)
                {
                    Surface surface = Surface.CreateExtrusion(edge, vec);
                    breps.Add(surface.ToBrep());
                }

                breps.Add(brep);

                Brep topBrep = brep.DuplicateBrep();
                topBrep.Translate(vec);
                breps.Add(topBrep);
            }

            Brep[] extrusBrep = Brep.JoinBreps(breps, 0.01);

            if (!isSimpleExtrusion)
            {
                // Cuts the oversized slabs down to where they overlap originalSrf. A failed
                // boolean returns null, which RunFingerJointOffset turns into an empty list.
                extrusBrep = Brep.CreateBooleanIntersection(new Brep[]{originalSrf}, extrusBrep, 0.01);
            }


            return extrusBrep;
        }

        /// <summary>
        /// Returns the unsigned angle between the XY parts of two vectors, from 0 to 180 degrees,
        /// using the arccosine of the normalized dot product. For (1,0) and (0,1) it gives 90. A
        /// zero-length vector gives NaN, which fails the 85 to 95 test in OffsetJointSides.
        /// </summary>
        double CheckAngle(Vector3d aVec, Vector3d bVec)
        {
            double aAbs = Math.Sqrt(Math.Pow(aVec[0], 2) + Math.Pow(aVec[1], 2));
            double bAbs = Math.Sqrt(Math.Pow(bVec[0], 2) + Math.Pow(bVec[1], 2));

            return Math.Acos(DotProduct(aVec, bVec) / (aAbs * bAbs)) / Math.PI * 180;
        }

        // 内積を求める
        double DotProduct(Vector3d aVec, Vector3d bVec)
        {
            return aVec[0] * bVec[0] + aVec[1] * bVec[1];
        }

        // 外積を求める
        double CrossProduct(Vector3d aVec, Vector3d bVec)
        {
            // Positive when bVec turns counterclockwise from aVec, negative when it turns
            // clockwise and zero when the two are parallel. For example, (1,0) followed by (0,1)
            // gives 1.
            return aVec[0] * bVec[1] - aVec[1] * bVec[0];
        }

        // 点と点からベクトルを求める関数を生成する
        // cfはお互いの格好の向きに関する物で、Angleは角度、Flowは折れの方向を調べる物です。
        Vector3d[] Pt2VecFlow(Point3d pt0, Point3d pt1, Point3d pt2)
        {
            // Gives the incoming edge and the outgoing edge at pt1, so that their cross product
            // shows which way the outline turns there.
            Vector3d v1 = new Vector3d(pt1[0] - pt0[0], pt1[1] - pt0[1], 0);
            Vector3d v2 = new Vector3d(pt2[0] - pt1[0], pt2[1] - pt1[1], 0);

            return new Vector3d[] { v1, v2 };
        }

        Vector3d[] Pt2VecAngle(Point3d pt0, Point3d pt1, Point3d pt2)
        {
            Vector3d v1 = new Vector3d(pt1[0] - pt0[0], pt1[1] - pt0[1], 0);
            Vector3d v2 = new Vector3d(pt2[0] - pt0[0], pt2[1] - pt0[1], 0);

            return new Vector3d[] { v1, v2 };
        }

        // クロス積で回転方向を調べて、fingerJointを外側を内側にするかを決める物

        int IsClockwise(List<Point3d> ptList)
        {
            // Sums (x1 - x0)(y1 + y0) over consecutive points, so the list must repeat its first
            // point for the closing edge to count. For the square (0,0),(1,0),(1,1),(0,1),(0,0)
            // the total is -2, giving 1. Listed the other way round, the total is 2, giving -1.
            double total = 0;

            for (int i = 0; i < ptList.Count - 1; i++)
            {
                Point3d pt0 = ptList[i];
                Point3d pt1 = ptList[i + 1];

                total += (pt1.X - pt0.X) * (pt1.Y + pt0.Y);

            }

            int result = 0;

            if (total > 0)
            {
                result = -1;
            }
            else
            {
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// For a closed list of n points, returns n - 1 lengths, where entry j is the edge from
        /// point j to point j + 1.
        /// </summary>
        List<List<double>> DistanceList(List<List<Point3d>> pointsList)
        {
            List<List<double>> distanceList = new List<List<double>>();

            for (int i = 0; i < pointsList.Count; i++)
            {
                List<double> tmpDList = new List<double>();

                for (int j = 0; j < pointsList[i].Count - 1; j++)
                {
                    Point3d pt0 = pointsList[i][j];
                    Point3d pt1 = pointsList[i][j + 1];

                    double distance = pt0.DistanceTo(pt1);

                    tmpDList.Add(distance);
                }

                distanceList.Add(tmpDList);
            }

            return distanceList;

        }

        /// <summary>
        /// Codes every distinct vertex 0 or 1, the code's 入 and 出, where the outline turns, and 2
        /// where the edges are collinear. Each code comes from the outline's winding, the turn sign
        /// and the outline's code together. For a counterclockwise square, the corner at (1,0) has
        /// flow 1, so it codes 1 when the outline code is 0 and 0 when it is 1 or 2.
        /// </summary>
        List<List<int>> MakeIrizumiDezumiList(List<List<Point3d>> pointsList, List<int> inexList)
        {
            // fingerjointの程度を算出する配列を作る。
            List<List<int>> dezumiirizumiList = new List<List<int>>();

            for (int i = 0; i < pointsList.Count; i++)
            {
                List<int> tmpList = new List<int>();

                int inex = inexList[i];
                int convexOrConcave = IsClockwise(pointsList[i]);

                for (int j = 0; j < pointsList[i].Count - 1; j++)
                {
                    Vector3d[] tmpVec = new Vector3d[0];
                    Vector3d[] vecs = new Vector3d[0];


                    // 始点の扱いが２段階に分かれるのは、始点と終点が重複しているから少数英数点が原因で起こるズレを解消するため
                    if (j == 0 || j == pointsList[i].Count - 1)
                    {
                        // Vertex 0 has no earlier point in the list, so index Count - 2, the point
                        // just before the repeated start, serves as its previous vertex.
                        tmpVec = Pt2VecFlow(pointsList[i][pointsList[i].Count - 2], pointsList[i][0], pointsList[i][1]);
                        _ = Pt2VecAngle(pointsList[i][0], pointsList[i][pointsList[i].Count - 2], pointsList[i][1]);
                    }
                    else if (j > 0 && j != pointsList[i].Count - 1)
                    {
                        tmpVec = Pt2VecFlow(pointsList[i][j - 1], pointsList[i][j], pointsList[i][j + 1]);
                        _ = Pt2VecAngle(pointsList[i][j], pointsList[i][j - 1], pointsList[i][j + 1]);
                    }

                    double flow = CrossProduct(tmpVec[0], tmpVec[1]);


                    // ↓flowとmatrixで入り組みの値を求める
                    if (convexOrConcave > 0)
                    {
                        if (flow > 0)
                        {
                            if (inex == 1 || inex == 2)
                            {
                                cornerType = 0; // 入
                            }
                            else
                            {
                                cornerType = 1; // 出
                            }
                        }
                        else if (flow < 0)
                        {
                            if (inex == 0)
                            {
                                cornerType = 0; // 入
                            }
                            else
                            {
                                cornerType = 1; // 出
                            }
                        }
                        else
                        {
                            cornerType = 2;
                        }
                    }
                    else if (convexOrConcave < 0)
                    {
                        if (flow > 0)
                        {
                            if (inex == 0)
                            {
                                cornerType = 0; // 入
                            }
                            else
                            {
                                cornerType = 1; // 出
                            }
                        }
                        else if (flow < 0)
                        {
                            if (inex == 0)
                            {
                                cornerType = 1; // 出
                            }
                            else
                            {
                                cornerType = 0; // 入
                            }
                        }
                        else
                        {
                            cornerType = 2;
                        }
                    }
                    else
                    {
                        cornerType = 2;
                    }

                    tmpList.Add(cornerType);
                }
                dezumiirizumiList.Add(tmpList);
            }
            return dezumiirizumiList;
        }

        /// <summary>
        /// Intersects the line through P1 and P3 with the line through P2 and P4, in XY. S1 and S2
        /// are the signed half cross products of P2 to P4 with P1 and with P3, and their ratio
        /// places the result along P1 to P3. Z comes from P3. For P1 (0,0), P3 (2,0), P2 (1,-1) and
        /// P4 (1,1), S1 = S2 = 1 and the result is (1,0). Parallel lines make S1 + S2 zero.
        /// </summary>
        Point3d CrossPoint(Point3d P1, Point3d P2, Point3d P3, Point3d P4)
        {
            double S1 = ((P4.X - P2.X) * (P1.Y - P2.Y) - (P4.Y - P2.Y) * (P1.X - P2.X)) / 2;
            double S2 = ((P4.X - P2.X) * (P2.Y - P3.Y) - (P4.Y - P2.Y) * (P2.X - P3.X)) / 2;
            double X = P1.X + (P3.X - P1.X) * S1 / (S1 + S2);
            double Y = P1.Y + (P3.Y - P1.Y) * S1 / (S1 + S2);

            return new Point3d(X, Y, P3.Z);
        }

        /// <summary>
        /// fingerJointList is the DistanceList output. Each qualifying edge is moved in a working
        /// copy, so later corners are tested against points that have already moved, while codes
        /// and lengths stay those of the unmoved outline.
        /// </summary>
        Brep[] OffsetJointSides(
            List<List<Point3d>> pointsList,
            List<List<int>> dezumiirizumiList,
            List<int> inexList,
            List<List<double>> fingerJointList
            )
        {

            List<NurbsCurve> baseCurves = new List<NurbsCurve> { };

            for (int i = 0; i < pointsList.Count; i++)
            {
                List<List<Point3d>> outlinePoints = new List<List<Point3d>> { };

                // Outlines with any other code, or with five or fewer points, are passed through
                // unchanged.
                if (inexList[i] == 0 && pointsList[i].Count > 5)
                {
                    int convexOrConcave = IsClockwise(pointsList[i]); // 外積で求めた凹凸（1:raito, -1:merit）

                    List<Point3d> tmpPointList = new List<Point3d>(pointsList[i]);

                    // コーナーのフィンガージョイントを決める
                    for (int j = 0; j < pointsList[i].Count - 1; j++)
                    {
                        // Builds six vertex indices around edge j, from j - 2 to j + 3, wrapped
                        // around the outline. Index Count - 1 repeats the start, so wrapping jumps
                        // from Count - 2 to 0. With 8 points, j = 0 gives 5, 6, 0, 1, 2, 3.
                        List<int> tmpIndexSum = new List<int>();

                        if (j == 0)
                        {
                            int[] tmp = { pointsList[i].Count - 3, pointsList[i].Count - 2, j, j + 1, j + 2, j + 3 };
                            tmpIndexSum.AddRange(tmp);
                        }
                        else if (j == 1)
                        {
                            int[] tmp = { pointsList[i].Count - 2, j - 1, j, j + 1, j + 2, j + 3 };
                            tmpIndexSum.AddRange(tmp);
                        }

                        else if (j == pointsList[i].Count - 4)
                        {
                            int[] tmp = { j - 2, j - 1, j, j + 1, j + 2, 0 };
                            tmpIndexSum.AddRange(tmp);
                        }
                        else if (j == pointsList[i].Count - 3)
                        {
                            int[] tmp = { j - 2, j - 1, j, j + 1, 0, 1 };
                            tmpIndexSum.AddRange(tmp);
                        }
                        else if (j == pointsList[i].Count - 2)
                        {
                            int[] tmp = { j - 2, j - 1, j, 0, 1, 2, 3 };
                            tmpIndexSum.AddRange(tmp);
                        }
                        else
                        {
                            int[] tmp = { j - 2, j - 1, j, j + 1, j + 2, j + 3 };
                            tmpIndexSum.AddRange(tmp);
                        }

                        Vector3d[] cornerVectors = Pt2VecAngle(tmpPointList[tmpIndexSum[3]], tmpPointList[tmpIndexSum[2]], tmpPointList[tmpIndexSum[4]]);
                        double checkAngle = CheckAngle(cornerVectors[0], cornerVectors[1]);

                        List<int> tmpDezumiirizumiList = new List<int> { };
                        tmpDezumiirizumiList.Add(dezumiirizumiList[i][tmpIndexSum[0]]);
                        tmpDezumiirizumiList.Add(dezumiirizumiList[i][tmpIndexSum[1]]);
                        tmpDezumiirizumiList.Add(dezumiirizumiList[i][tmpIndexSum[2]]);
                        tmpDezumiirizumiList.Add(dezumiirizumiList[i][tmpIndexSum[3]]);
                        tmpDezumiirizumiList.Add(dezumiirizumiList[i][tmpIndexSum[4]]);
                        tmpDezumiirizumiList.Add(dezumiirizumiList[i][tmpIndexSum[5]]);

                        List<Point3d> tmpPoints_ = new List<Point3d> { };
                        tmpPoints_.Add(pointsList[i][tmpIndexSum[0]]);
                        tmpPoints_.Add(pointsList[i][tmpIndexSum[1]]);
                        tmpPoints_.Add(pointsList[i][tmpIndexSum[2]]);
                        tmpPoints_.Add(pointsList[i][tmpIndexSum[3]]);
                        tmpPoints_.Add(pointsList[i][tmpIndexSum[4]]);
                        tmpPoints_.Add(pointsList[i][tmpIndexSum[5]]);

                        // Edge j moves only when all of these hold: the six codes sum below 5, the
                        // corner at j + 1 is within 5 degrees of square, the edge length is within
                        // 10 percent of thickness, and vertices j and j + 1 have different codes.
                        // With thickness 12, lengths from 10.8 to 13.2 pass.
                        if (tmpDezumiirizumiList.Sum() < 5
                            && 95 >= checkAngle && checkAngle >= 85
                            && thickness * 0.9 <= fingerJointList[i][j] && fingerJointList[i][j] <= thickness * 1.1 
                            && (dezumiirizumiList[i][tmpIndexSum[2]] != dezumiirizumiList[i][tmpIndexSum[3]])
                            )
                        {
                            Vector3d directionVec = new Vector3d(tmpPointList[tmpIndexSum[3]] - tmpPointList[tmpIndexSum[2]]);
                            Vector3d rotateVec;

                            // The edge direction is turned a quarter, giving (y, -x) for winding
                            // -1 and (-y, x) otherwise, so the normal lies on the outline's inner
                            // side. For the counterclockwise unit square, edge (0,0) to (1,0) gets
                            // (0,1), and a positive offsetLength moves it inward.
                            if (convexOrConcave < 0)
                            {
                                rotateVec = new Vector3d(directionVec[1], -directionVec[0], directionVec[2]);
                            }
                            else if (convexOrConcave > 0)
                            {
                                rotateVec = new Vector3d(-directionVec[1], directionVec[0], directionVec[2]);
                            }
                            else
                            {
                                rotateVec = new Vector3d(-directionVec[1], directionVec[0], directionVec[2]);
                            }

                            rotateVec.Unitize();

                            Point3d shiftedStart = new Point3d(tmpPointList[tmpIndexSum[2]] + rotateVec * offsetLength);
                            Point3d shiftedEnd = new Point3d(tmpPointList[tmpIndexSum[3]] + rotateVec * offsetLength);

                            // New vertex j is where the line from j - 1 through j meets the
                            // shifted edge. New vertex j + 1 is where the shifted edge meets the
                            // line from j + 1 through j + 2. The neighbouring edges therefore
                            // stretch or shrink and the outline stays closed.
                            Point3d movePt1 = CrossPoint(tmpPointList[tmpIndexSum[1]], shiftedStart, tmpPointList[tmpIndexSum[2]], shiftedEnd);
                            Point3d movePt2 = CrossPoint(shiftedStart, tmpPointList[tmpIndexSum[3]], shiftedEnd, tmpPointList[tmpIndexSum[4]]);

                            tmpPointList[tmpIndexSum[2]] = movePt1;

                            // j+1をjのポイントになおした
                            tmpPointList[tmpIndexSum[3]] = movePt2;
                        }

                    }

                    // Vertex 0 moves when j is 0 or is the last edge, so the closing point is
                    // copied from it afterwards to keep the polyline closed.
                    tmpPointList[tmpPointList.Count() - 1] = tmpPointList[0];

                    outlinePoints.Add(tmpPointList);

                    // Curveに変換して配列に収める。
                    Polyline tmpPolyline = new Polyline(tmpPointList);
                    NurbsCurve tmpCurve = tmpPolyline.ToNurbsCurve();
                    baseCurves.Add(tmpCurve);
                }

                else
                {
                    // dezumiirizumiの影響を受けない配列は元の配列をoutlinePointsに収める。
                    outlinePoints.Add(pointsList[i]);

                    Polyline tmpPolyline = new Polyline(pointsList[i]);
                    NurbsCurve tmpCurve = tmpPolyline.ToNurbsCurve();
                    baseCurves.Add(tmpCurve);
                }

            }
            inexList.IndexOf(0);


            // All curves go in together so that curves lying inside others can become holes of one
            // face. The result is null when no face can be built.
            return Brep.CreatePlanarBreps(baseCurves, 0.001);
        }

    }
}
