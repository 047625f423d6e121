/*
 * Runs a fixed chain of Rhino selections (sheet rectangles, parts, cut curves, tab points, drill
 * points, screw points, then sheet labels) and stops with Cancel at the first invalid input.
 * Sheets must come first: their bounding-box minimums become the origins in a Sheets value. Each
 * later item is assigned the index of the first sheet rectangle that contains it in X and Y. Parts
 * also pass batch and per-part geometry checks that can cancel the run. Only after every step
 * succeeds are the grouped data, thickness, Brep-to-ObjRef map and label names passed to
 * TalvidorSend and its Run called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Collections;

using static Rhino.DocObjects.DimensionStyle;

using Rhino.FileIO;
using System.Reflection;

namespace AlvoZo.Commands
{
    /// <summary>
    /// Command that checks the chosen sheets, parts, curves, tabs, drill points, screw points and
    /// sheet labels, groups each by sheet index and hands them to TalvidorSend. Any item outside
    /// every sheet cancels the whole command.
    /// </summary>
    public class TalvidorSendCommand : Command
    {
        /// <summary>
        /// Assigned in the constructor and read through Instance; it stays null until Rhino builds
        /// the command.
        /// </summary>
        private static TalvidorSendCommand _instance;

        public TalvidorSendCommand()
        {
            _instance = this;

        }

        ///<summary>The only instance of the TalvidorSendCommand command.</summary>
        public static TalvidorSendCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get {
                // 親同一アセンブリ内のEmarfDesignTools_LabおよびEmarfDesignToolsProを判定
                string pluginTitle = Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title;
                // Only the exact assembly title TalvidorDesignToolsLab gives emLabSend; every
                // other title gives emSend.
                if (pluginTitle == "TalvidorDesignToolsLab")
                {
                    return "emLabSend";
                }
                else
                {
                    return "emSend";
                }
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The message names the command by its current EnglishName, so it reads emSend or
            // emLabSend.
            RhinoApp.WriteLine($"{EnglishName} はアウトラインをEmarf CAMにデータを送ります。");

            // --- 初期設定 ---
            ObjRef[] sheetObjs = new ObjRef[0];
            // These arrays start empty so that an optional step answered with nothing leaves its
            // loop with no work rather than a null array.
            ObjRef[] partObjs = new ObjRef[0];
            ObjRef[] curveObjs = new ObjRef[0];
            ObjRef[] tabObjs = new ObjRef[0];
            ObjRef[] holeObjs = new ObjRef[0];
            ObjRef[] screwObjs = new ObjRef[0];
            ObjRef[] sheetLabelObjs = new ObjRef[0];
            // Maps each accepted part Brep to the ObjRef it was picked from and is handed to
            // TalvidorSend after the part loop.
            Dictionary<Brep,ObjRef> brepToObjRef = new Dictionary<Brep, ObjRef>();

            // 使用するシートの選択
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Curve;
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectSheetsPrompt"));
                // At least one sheet must be picked; the second 0 leaves the count unbounded.
                if (go.GetMultiple(1, 0) != GetResult.Object)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("SendCmdNoSheetsSelectedError"));
                    // Returns whatever result the getter ended with rather than a fixed code.
                    return go.CommandResult();
                }

                sheetObjs = go.Objects();
            }

            // 選択されたシートの形状・サイズチェックと座標の取得
            double xSize_detect = -1;
            // -1 marks the size as not yet set; the first sheet's width and height become the
            // reference every later sheet must match.
            double ySize_detect = -1;
            // Filled in selection order, so the position of an origin in this list is the sheet
            // number used by every later grouping and by sheetNameDic.
            List<Point3d> sheetOrigins = new List<Point3d>();
            foreach (var obj in sheetObjs)
            {
                Curve curve = obj.Curve();
                bool isNotParallel = false;
                bool isDifferentSize = false;

                // 軸に平行な矩形であるかチェック
                if (curve.IsPolyline())
                {
                    curve.TryGetPolyline(out Polyline polyline);
                    // A closed four-sided polyline has five points, the last repeating the first;
                    // a triangle (4 points) or a pentagon (6 points) is rejected as not parallel.
                    if (polyline.Count == 5)
                    {
                        // Walks the four edges between consecutive points; stopping at Count − 1
                        // keeps j + 1 in range.
                        for (int j = 0; j < polyline.Count - 1; j++)
                        {
                            Point3d start = polyline[j];
                            Vector3d edge = polyline[j + 1] - start;
                            edge.Unitize();
                            // For an axis-parallel edge one of the X or Y components is zero, so
                            // the product is about 0. A 45° edge gives 0.707 × 0.707 ≈ 0.5 and is
                            // rejected, whichever way it slants.
                            if (Math.Abs(Vector3d.Multiply(edge, Vector3d.XAxis) * Vector3d.Multiply(edge, Vector3d.YAxis)) > 0.0001)
                            {
                                isNotParallel = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        isNotParallel = true;
                    }
                }
                else
                {
                    // Curves that are not polylines, such as a circle or an arc, are rejected
                    // outright.
                    isNotParallel = true;
                }

                if (isNotParallel)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdNonParallelSheetsError"), 
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    // The first offending sheet stops the command before any parts are asked for.
                    return Result.Cancel;
                }

                // The accurate bounding box gives the sheet's extent; its X and Y spans are the
                // width and height compared across sheets.
                BoundingBox bbox = curve.GetBoundingBox(true);
                Vector3d dim = bbox.Max - bbox.Min;

                // サイズチェック
                if (xSize_detect == -1)
                {
                    xSize_detect = dim.X;
                }
                else if (Math.Abs(xSize_detect - dim.X) > 0.0001)
                {
                    // Sizes may differ by up to 0.0001: a width of 1820.00005 against a reference
                    // of 1820 passes, while 1820.001 does not.
                    isDifferentSize = true;
                }

                if (ySize_detect == -1)
                {
                    ySize_detect = dim.Y;
                }
                else if (Math.Abs(ySize_detect - dim.Y) > 0.0001)
                {
                    isDifferentSize = true;
                }

                if (isDifferentSize)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdDifferentSheetSizesError"), 
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }

                // The lower-left corner of the box is the sheet's origin for all containment
                // tests.
                sheetOrigins.Add(bbox.Min);
            }

            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdSheetCountMessage"), sheetObjs.Length));

            // トレランス取得
            OptionDouble optTolerance = new OptionDouble(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // The tolerance option starts at the active document's model tolerance and can be
            // changed while parts are being picked.
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Brep;
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectPartsPrompt"));
                go.AddOptionDouble(TalvidorToolsPlugin.GetLocalizedString("ToleranceText"), ref optTolerance);

                bool partsPicked = false;

                while (!partsPicked)
                {
                    GetResult res = go.GetMultiple(1,0);

                    // Changing the option returns Option, which simply asks again; only an object
                    // result ends the loop successfully, and any other result ends the command.
                    if (res == GetResult.Option) { continue; }
                    else if (res == GetResult.Object)
                    {
                        partsPicked = true;
                        partObjs = go.Objects();
                        break;
                    }
                    else
                    {
                        RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("SendCmdNoPartsSelectedError"));
                        return go.CommandResult();
                    }
                }
            }

            // Read after the prompt closes so that any edit made through the option is included;
            // it is used only by the side-pocket check.
            double tolerance = optTolerance.CurrentValue;

            // Partsのシート番号分類
            Dictionary<int, List<Brep>> partBrepByThisSheetNum = new Dictionary<int, List<Brep>>();
            // A flat list of every part for the batch checks below, alongside the per-sheet
            // grouping.
            List<Brep> partBreps = new List<Brep>();

            // All sheets share one xSize and ySize, which is why differing sheet sizes were
            // refused earlier.
            Sheets sheets = new Sheets { positions = sheetOrigins, xSize = xSize_detect, ySize = ySize_detect };

            foreach (var obj in partObjs)
            {
                var brep = obj.Brep();
                // Gets the first sheet index whose area holds the whole part in X and Y, or -1.
                int sheetNum = IsBrepInSheet(brep, sheets);
                if (sheetNum == -1)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartNotInSheetError"), 
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                else
                {
                    if (!partBrepByThisSheetNum.ContainsKey(sheetNum))
                    {
                        partBrepByThisSheetNum.Add(sheetNum, new List<Brep>());
                    }
                    partBrepByThisSheetNum[sheetNum].Add(brep);

                    partBreps.Add(brep);


                    // The key check keeps Add from throwing if the same Brep key turns up again;
                    // the first ObjRef stays.
                    if (!brepToObjRef.ContainsKey(brep))
                    {
                        brepToObjRef.Add(brep, obj);
                    }
                }
            }

            // パーツが板に含まれているかのチェック
            if (!TalvidorDesignToolsUtility.ValidateBrepsBottomHeight(partBreps, 0.01))
            {
                // Bottom height, maximum thickness and uniform thickness are checked on all parts
                // at once, with the arguments 0.01 and 300 for the first two, and the first
                // failure ends the command with its own message.
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartFloatingError"), 
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }

            // 板厚のチェック
            if (!TalvidorDesignToolsUtility.ValidateBrepsThickness(partBreps, 300))
            {
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartTooThickError"), 
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }

            // 板厚が一定であるかのチェック
            if (!TalvidorDesignToolsUtility.ValidateBrepsDifferentThickness(partBreps, out double thickness))
            {
                // When this check passes, the out value thickness is the single sheet thickness
                // later handed to TalvidorSend.
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdDifferentThicknessError"), 
                    TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }

            // 3Dブレップのチェック
            foreach (var obj in partObjs)
            {
                // The per-part checks run in a second pass, only after every part has been placed
                // on a sheet and the batch checks have passed.
                Brep brep = obj.Brep();

                TalvidorDesignToolsUtility.GetBrepSize(brep);

                //  曲面のチェック
                if (!TalvidorDesignToolsUtility.IsBrepPlanarWRTBottomSurface(brep))
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdCurvedSurfaceError"),
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }

                // サイドポケットのチェック
                if (TalvidorDesignToolsUtility.HasSidePocketWithoutObjectRotating(brep, tolerance))
                {
                    // The side-pocket test is the only one that uses the tolerance chosen at the
                    // part prompt.
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdSidePocketError"),
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
            }

            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartCountMessage"), partObjs.Length));

            // 使用する下書き線の選択
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Curve;
                // Accepts any curve except Brep edge curves, so edges of the parts cannot be
                // picked as cut curves.
                go.GeometryAttributeFilter = GeometryAttributeFilter.AcceptAllAttributes & ~GeometryAttributeFilter.EdgeCurve;
                // With AcceptNothing, pressing Enter returns Nothing and leaves curveObjs empty;
                // only an explicit cancel ends the command. The tab, drill, screw and label
                // prompts behave the same way.
                go.AcceptNothing(true);
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectCurvesPrompt"));

                GetResult res = go.GetMultiple(0, 0);
                if (res == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                else if (res == GetResult.Object)
                {
                    curveObjs = go.Objects();
                }
            }

            // Curveのシート番号分類
            Dictionary<int, List<Curve>> curvesByThisSheetNum = new Dictionary<int, List<Curve>>();
            foreach (var obj in curveObjs)
            {
                var curve = obj.Curve();
                // A curve belongs to a sheet only when its whole bounding box fits inside it; one
                // that pokes out of every sheet cancels the command.
                int sheetNum = IsCrvInSheet(curve, sheets);
                if (sheetNum == -1)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdCurveNotInSheetError"), 
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                else
                {
                    if (!curvesByThisSheetNum.ContainsKey(sheetNum))
                    {
                        curvesByThisSheetNum.Add(sheetNum, new List<Curve>());
                    }
                    // Lists are created on first use, so a sheet with no curves has no key at all
                    // rather than an empty list; the other groupings follow the same pattern.
                    curvesByThisSheetNum[sheetNum].Add(curve);
                }
            }
            // The count is of all selected curves, printed after every one has found a sheet.
            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdCurveCountMessage"), curveObjs.Length));

            // 使用するタブの選択
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Point;
                go.AcceptNothing(true);
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectTabsPrompt"));

                GetResult res = go.GetMultiple(0, 0);
                if (res == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                else if (res == GetResult.Object)
                {
                    tabObjs = go.Objects();
                }
            }

            // タブのシート番号分類
            Dictionary<int, List<Point>> tabsByThisSheetNum = new Dictionary<int, List<Point>>();
            foreach (var obj in tabObjs)
            {
                var tabPoint = obj.Point();
                // Points are tested by location alone, with the same 0.001 slack as Breps and
                // curves.
                int sheetNum = IsPointInSheet(tabPoint, sheets);
                if (sheetNum == -1)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdTabNotInSheetError"), 
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                else
                {
                    if (!tabsByThisSheetNum.ContainsKey(sheetNum))
                    {
                        tabsByThisSheetNum.Add(sheetNum, new List<Point>());
                    }
                    tabsByThisSheetNum[sheetNum].Add(tabPoint);

                    // Tab and drill points are deselected once grouped; screw points are left as
                    // they are.
                    obj.Object().Select(false);
                }
            }
            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdTabCountMessage"), tabObjs.Length));

            // 使用する穴あけデータの選択
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Point;
                go.AcceptNothing(true);
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectHolesPrompt"));

                GetResult res = go.GetMultiple(0, 0);
                if (res == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                else if (res == GetResult.Object)
                {
                    holeObjs = go.Objects();
                }
            }

            // 穴あけデータのシート番号分類
            Dictionary<int, List<Point>> holesByThisSheetNum = new Dictionary<int, List<Point>>();
            foreach (var obj in holeObjs)
            {
                var holePoint = obj.Point();
                int sheetNum = IsPointInSheet(holePoint, sheets);
                if (sheetNum == -1)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdHoleNotInSheetError"), 
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                else
                {
                    if (!holesByThisSheetNum.ContainsKey(sheetNum))
                    {
                        holesByThisSheetNum.Add(sheetNum, new List<Point>());
                    }
                    holesByThisSheetNum[sheetNum].Add(holePoint);

                    obj.Object().Select(false);
                }
            }
            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdHoleCountMessage"), holeObjs.Length));

            // 使用するビス用の穴あけデータの選択
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Point;
                go.AcceptNothing(true);
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectScrewsPrompt"));

                GetResult res = go.GetMultiple(0, 0);
                if (res == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                else if (res == GetResult.Object)
                {
                    screwObjs = go.Objects();
                }
            }

            // ビス用の穴あけデータのシート番号分類
            Dictionary<int, List<Point>> screwsByThisSheetNum = new Dictionary<int, List<Point>>();
            foreach (var obj in screwObjs)
            {
                var screwPoint = obj.Point();
                int sheetNum = IsPointInSheet(screwPoint, sheets);
                if (sheetNum == -1)
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdScrewNotInSheetError"),
                        TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                else
                {
                    if (!screwsByThisSheetNum.ContainsKey(sheetNum))
                    {
                        screwsByThisSheetNum.Add(sheetNum, new List<Point>());
                    }
                    screwsByThisSheetNum[sheetNum].Add(screwPoint);
                }
            }
            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdScrewCountMessage"), screwObjs.Length));

            // 使用するシートラベル用の文字の選択
            using (GetObject go = new GetObject())
            {
                // Any annotation can be picked, but only text entities later yield a sheet name.
                go.GeometryFilter = ObjectType.Annotation;
                go.AcceptNothing(true);
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("SendCmdSelectSheetLabelsPrompt"));

                GetResult res = go.GetMultiple(0, 0);
                if (res == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                else if (res == GetResult.Object)
                {
                    sheetLabelObjs = go.Objects();
                }
            }

            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("SendCmdSheetLabelCountMessage"), sheetLabelObjs.Length));

            // Keys are sheet indexes into sheetOrigins; a sheet with no label near it has no
            // entry.
            Dictionary<int, string> sheetNameDic = new Dictionary<int, string>();

            foreach (ObjRef obj in sheetLabelObjs)
            {
                // Null references, objects and geometry are skipped rather than ending the
                // command.
                if (obj == null) continue; // nullチェック

                var rhinoObject = obj.Object();
                if (rhinoObject == null) continue;

                var geometry = rhinoObject.Geometry;
                if (geometry == null) continue;

                // Only TextEntity annotations supply a name; dimensions and other annotation types
                // are ignored.
                if (geometry is AnnotationBase annotation && annotation is TextEntity textEntity)
                {
                    string text = textEntity.PlainText;
                    // 親テキストの位置を取得
                    var point = textEntity.Plane.Origin; // テキストの配置平面の起点

                    // 最初に近いと判定されたsheetにのみ保存
                    for (int i = 0; i < sheetOrigins.Count; i++)
                    {
                        // A label counts as near a sheet when its plane origin lies within 200
                        // units of the sheet's lower-left corner: text at (100, 100) with the
                        // sheet at (0, 0) is 141.4 away and qualifies.
                        if (sheetOrigins[i].DistanceTo(point) < 200)
                        {
                            // A sheet that already has a name is passed over, so a second nearby
                            // label goes to the next qualifying sheet; a label near no free sheet
                            // is dropped without a message.
                            if (!sheetNameDic.ContainsKey(i))
                            {
                                sheetNameDic.Add(i, text);
                                break;
                            }
                        }
                    }


                }

            }

            // Reached only if every step above passed; all grouped data is keyed by the same sheet
            // index.
            TalvidorSend talvidorSend = new TalvidorSend(
                doc,
                partBrepByThisSheetNum,
                tabsByThisSheetNum,
                screwsByThisSheetNum,
                holesByThisSheetNum,
                curvesByThisSheetNum,
                sheets,
                thickness,
                brepToObjRef,
                sheetNameDic);
            // Run receives nothing further; the command reports Success once it returns.
            talvidorSend.Run();

            return Result.Success;
        }

        // パーツがどの板上に存在するか
        int IsBrepInSheet(Brep brep, Sheets sheets)
        {
            // Only X and Y of the box are compared, so Z plays no part in assigning a sheet.
            var bbox = brep.GetBoundingBox(true); // 正確なバウンディングボックス
            for (int i = 0; i < sheets.positions.Count; i++)
            {
                var org = sheets.positions[i];
                // Each edge gets 0.001 slack: with a sheet at (0, 0) sized 1820 by 910, a part
                // spanning X −0.0005 to 1820.0008 fits, while one reaching 1820.002 does not.
                if (bbox.Min.X >= org.X - 0.001 && bbox.Min.Y >= org.Y - 0.001 &&
                    bbox.Max.X <= org.X + sheets.xSize + 0.001 && bbox.Max.Y <= org.Y + sheets.ySize + 0.001)
                {
                    // Sheets are tried in list order, so where sheet areas overlap the lower index
                    // wins.
                    return i; // sheetNum を返す
                }
            }
            return -1; // どのboardにも含まれていない
        }

        // 切り抜き線がどの板上に存在するか
        int IsCrvInSheet(Curve crv, Sheets sheets)
        {
            // Same containment rule as IsBrepInSheet, applied to the curve's bounding box.
            var bbox = crv.GetBoundingBox(true); // 正確なバウンディングボックス
            for (int i = 0; i < sheets.positions.Count; i++)
            {
                var org = sheets.positions[i];
                if (bbox.Min.X >= org.X - 0.001 && bbox.Min.Y >= org.Y - 0.001 &&
                    bbox.Max.X <= org.X + sheets.xSize + 0.001 && bbox.Max.Y <= org.Y + sheets.ySize + 0.001)
                {
                    return i; // sheetNum を返す
                }
            }
            return -1; // どのboardにも含まれていない
        }

        // 穴開け線などがどの板上に存在するか
        int IsPointInSheet(Point pt, Sheets sheets)
        {
            for (int i = 0; i < sheets.positions.Count; i++)
            {
                var org = sheets.positions[i];
                // A point on a sheet's border, within 0.001, counts as inside, and the first
                // matching sheet in list order is returned.
                if (pt.Location.X >= org.X - 0.001 && pt.Location.Y >= org.Y - 0.001 &&
                    pt.Location.X <= org.X + sheets.xSize + 0.001 && pt.Location.Y <= org.Y + sheets.ySize + 0.001)
                {
                    return i; // sheetNum を返す
                }
            }
            return -1; // どのsheetにも含まれていない
        }

    }
}
