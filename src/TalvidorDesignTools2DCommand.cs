/*
 * Turns selected surfaces into 2D outlines and hands them off as JSON. The user picks surfaces and
 * a thickness from a fixed list. Each Brep's naked edges are joined into an exterior loop and
 * interior loops, converted to polylines, and stored as X,Y coordinates in a TalvidorPathItem. All
 * items go into one TalvidorPath with a single bin and the thickness, which is serialized and
 * passed to OpenTalvidor. The chosen thickness index stays on the instance as the next default.
 */
namespace AlvoZo;

using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

public class TalvidorDesignTools2DCommand : Command
{
    private readonly string debugPath = @"Z:\Desktop\test.json";
    private readonly bool debug;

    /// <summary>
    /// 最後に使った厚み(mm)のインデックス（厚みプロンプトの既定値）。
    /// </summary>
    private int thicknessIndex;

    #region 初期化

    public TalvidorDesignTools2DCommand()
    {
        Instance = this;
    }

    ///<summary>TalvidorDesignTools2DCommand のシングルトンインスタンス</summary>
    public static TalvidorDesignTools2DCommand Instance { get; private set; }

    ///<returns>コマンド名の英語版</returns>
    public override string EnglishName => System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab" ? "emLabCAM2D" : "emCAM2D";

    #endregion 初期化

    /// <summary>
    /// アウトラインを選択して厚みを問い、Talvidor CAMへ送信する。
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Talvidor Toolsクラスからコマンドを実行したときだとおかしくなる？のでMode引数は使わない

        /* ------------------------------------------------------------------ */
        /* 0. Brep 選択（複数） */
        /* ------------------------------------------------------------------ */
        Rhino.DocObjects.ObjRef[] objRefs = { };
        RhinoApp.WriteLine("{0} はアウトラインをEmarf CAMに送ります。", EnglishName);

        using (var gs = new GetObject())
        {
            gs.GeometryFilter = Rhino.DocObjects.ObjectType.Surface;
            gs.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("Cmd2DSelectSurfacePrompt"));
            // At least one surface is required. Any result other than objects ends the command
            // with the getter's result.
            if (gs.GetMultiple(1, 0) != GetResult.Object)
            {
                RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("Cmd2DNoSurfaceSelectedError"));
                return gs.CommandResult();
            }

            objRefs = gs.Objects();
        }
        RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("Cmd2DSurfaceCountMessage"), objRefs.Length));

        /* ------------------------------------------------------------------ */        /* 厚みプロンプト */
        /* ------------------------------------------------------------------ */
        int thicknessMm = 12; // 戻り値に使う
        using (var gi = new GetInteger())
        {
            // 手動ループの代わりに列挙子配列を使用（追加の区切り文字は無し）
            var thicknesses = new[] { 12, 15, 18, 21, 24, 25, 30, 36 };

            var thicknessLabels = new string[thicknesses.Length];
            for (var i = 0; i < thicknesses.Length; ++i)
            {
                thicknessLabels[i] = thicknesses[i].ToString() + "mm";   // ← 単位文字を付加
            }

            gi.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("Cmd2DThicknessPrompt"));
            // The default is the index chosen last time, which is 0 (12 mm) on the first run. The
            // accepted range is 0 to 7 inclusive, one index per entry in thicknesses; for example,
            // 3 gives 21 mm.
            gi.SetDefaultInteger(thicknessIndex);
            gi.SetLowerLimit(0, false);
            gi.SetUpperLimit(thicknessLabels.Length - 1, false);
            gi.Get();                       // ← 先に取得
            if (gi.CommandResult() == Result.Cancel)
            {
                RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                return gi.CommandResult();
            } // ユーザーがキャンセルした場合は終了
            thicknessIndex = gi.Number();      // ← 取得した値を適用
            thicknessMm = thicknesses[thicknessIndex];
        }

        var binItems = new System.Collections.Generic.List<TalvidorBin>();
        binItems.Add(new TalvidorBin(1820, 910, 1000));
        var json = "";
        // The path gets one bin both in its list and as its separate bin argument, plus the
        // thickness. Each Brep below adds one item to path.paths.
        var path = new TalvidorPath([], binItems, new TalvidorBin(1820, 910, 1000), thicknessMm);

        System.Collections.Generic.List<Rhino.Geometry.Brep> breps = [];
        foreach (var ob in objRefs)
        {
            if (ob.Brep() != null)
            {
                breps.Add(ob.Brep());
            }
        }

        foreach (var brep in breps)
        {
            // Naked edges are split into interior and exterior loops; outerCurves[0] becomes the
            // outline and each inner curve becomes a hole.
            var outerCurves = Rhino.Geometry.Curve.JoinCurves(brep.DuplicateNakedEdgeCurves(true, false));
            var innerCurves = Rhino.Geometry.Curve.JoinCurves(brep.DuplicateNakedEdgeCurves(false, true));
            // A Brep with no outer naked edge aborts the whole command with Failure, so nothing is
            // sent even if other surfaces were fine.
            if (outerCurves.Length < 1) { return Result.Failure; }

            var pathItem = new TalvidorPathItem("", "", 1, new double[3], 70.0, 0.0);

            var outerCrv = outerCurves[0];
            // Only the first outer loop is used. It is converted with the model tolerances and
            // segment lengths from 1.0 to 1000.0, and Z is dropped.
            var outerPl = outerCrv.ToPolyline(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 1.0, 1000.0);

            for (var j = 0; j < outerPl.PointCount; j++)
            {
                var pt = outerPl.Point(j);
                TalvidorCoord v = new(pt.X, pt.Y);
                // The first vertex is always kept, and later vertices within 0.1 of it are
                // dropped, which removes the closing point of a closed polyline. A square with
                // five vertices whose last equals the first yields four coordinates.
                if (j == 0 || !(pt.DistanceTo(outerPl.Point(0)) < 0.1))
                {
                    pathItem.ex_path.Add(v);
                }
            }

            for (var j = 0; j < innerCurves.Length; j++)
            {
                var innerCrv = innerCurves[j];
                var innerPl = innerCrv.ToPolyline(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 1.0, 1000.0);
                // An empty hole list is appended first and then filled as the last entry, so
                // in_paths follows the order of innerCurves.
                pathItem.in_paths.Add([]);
                for (var k = 0; k < innerPl.PointCount; k++)
                {
                    var pt = innerPl.Point(k);
                    TalvidorCoord v = new(pt.X, pt.Y);
                    if (k == 0 || !(pt.DistanceTo(innerPl.Point(0)) < 0.1))
                    {
                        pathItem.in_paths[pathItem.in_paths.Count - 1].Add(v);
                    }
                }
            }
            path.paths.Add(pathItem);
        }
        json = JsonConvert.SerializeObject(path);
        if (debug)
        {
            // When debug is set, any existing file at debugPath is replaced with the JSON text.
            if (File.Exists(debugPath))
            {
                File.Delete(debugPath);
            }
            using (StreamWriter sw = File.CreateText(debugPath))
            {
                sw.WriteLine(json);
                sw.Flush();
            }
        }

        // The command reports Success once this call returns.
        TalvidorDesignToolsUtility.OpenTalvidor(json, 8002);
        return Result.Success;
    }
}
