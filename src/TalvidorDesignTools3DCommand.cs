/*
 * Collects one or more solids from Rhino prompts, then optional groove curves with a depth, then
 * optional text-dot labels. It hands them to TalvidorDesignToolsUtility.GetAttachedObjects, which
 * pairs them into per-part lists. The parts then go through checks in a fixed order: bottom
 * height, maximum thickness, equal thickness, and a per-part planarity and side-pocket test. The
 * first failure shows a dialog and ends the command with Cancel. Only when every check passes are
 * the paired lists, the fixed bounds and the groove depth given to TalvidorDesignTools25D, whose
 * Run does the sending.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlvoZo
{
    /// <summary>
    /// Rhino command that collects solids, optional groove curves and labels, checks the parts and
    /// hands them to TalvidorDesignTools25D for sending.
    /// </summary>
    public class TalvidorDesignTools3DCommand : Command
    {
        /// <summary>
        /// Set by each constructor call, so Instance returns the most recently constructed command,
        /// or null before any exists.
        /// </summary>
        static TalvidorDesignTools3DCommand _instance;
        public TalvidorDesignTools3DCommand()
        {
            _instance = this;
        }

        ///<summary>The only instance of the TalvidorDesignTools command.</summary>
        public static TalvidorDesignTools3DCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { 
                // The name is chosen from the assembly title each time it is read, so the same
                // source gives a different command name depending on how the build is titled.
                if (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab")
                    return "emLabCAM3D";
                else
                    return "emCAM3D";
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // These start as empty arrays so GetAttachedObjects always receives arrays, even when
            // the groove or label steps are skipped.
            ObjRef[] objRefs = new ObjRef[0];
            ObjRef[] crvObjRefs = new ObjRef[0];
            ObjRef[] textObjRefs = new ObjRef[0];
            RhinoApp.WriteLine("{0} はアウトラインをEmarf CAMにデータを送ります。", this.EnglishName);

            // brep選択
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Brep;
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("Cmd3DSelectBrepPrompt"));
                // At least one solid is required and there is no upper limit; any result other
                // than a picked object returns the prompt's own command result instead of a fixed
                // Cancel.
                if (go.GetMultiple(1, 0) != GetResult.Object)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("Cmd3DNoBrepSelectedError"));
                    return go.CommandResult();
                }
                objRefs = go.Objects();
            }
            RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("Cmd3DBrepCountMessage"), objRefs.Length));

            // グルーブなしオプション
            bool hasGrooving = false;
            using (GetString gs = new GetString())
            {
                // Pressing Enter returns the default No, so grooving stays off unless the user
                // types an answer.
                gs.SetDefaultString("No");
                gs.SetCommandPromptDefault("No ");
                gs.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdHasGroovingPrompt"));
                if (gs.Get() != GetResult.String)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                string strResult = gs.StringResult();
                // Matching is exact and case-sensitive beyond the four listed forms, so YES, Yeah
                // or ok all leave grooving off.
                if( strResult == "Yes" || strResult == "Y" || strResult == "yes" || strResult == "y")
                {
                    hasGrooving = true;
                }
            }
            // Serves as the default in the groove depth prompt and is passed on as the depth
            // argument to the sender; without grooving it stays 4.
            double grooveDepth = 4;
            if (hasGrooving)
            {
                using (GetObject go = new GetObject())
                {
                    go.GeometryFilter = ObjectType.Curve;
                    // Brep edge curves are filtered out, so only standalone curve objects can be
                    // picked as grooves.
                    go.GeometryAttributeFilter = GeometryAttributeFilter.AcceptAllAttributes & ~GeometryAttributeFilter.EdgeCurve;
                    go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdSelectGrooveCurvesPrompt"));
                    // Zero curves are accepted; only an explicit cancel stops the command, and
                    // other results go on to read whatever was selected.
                    if (go.GetMultiple(0, 0) == GetResult.Cancel)
                    {
                        RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                        return Result.Cancel;
                    }
                    crvObjRefs = go.Objects();
                }
                using (GetNumber gn = new GetNumber()) // Groove Depth
                {
                    // The second argument makes the limit strict, so the depth must be greater
                    // than 0.01 and 0.01 itself is refused.
                    gn.SetLowerLimit(0.01, true);
                    gn.SetDefaultNumber(grooveDepth);
                    gn.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdGrooveDepthPrompt"));
                    if (gn.Get() == GetResult.Cancel)
                    {
                        RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                        return Result.Cancel;
                    }
                    grooveDepth = gn.Number();
                }
            }

            // ラベルなしモード
            bool hasLabels = false;
            // Same exact-match rule as the grooving question; here a non-string result returns the
            // prompt's command result.
            using (GetString gs = new GetString())
            {
                gs.SetDefaultString("No");
                gs.SetCommandPromptDefault("No");
                gs.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdHasLabelPrompt"));
                if (gs.Get() != GetResult.String)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return gs.CommandResult();
                }
                string strResult = gs.StringResult();
                if (strResult == "Yes" || strResult == "Y" || strResult == "yes" || strResult == "y")
                {
                    hasLabels = true;
                }
            }

            if (hasLabels)
            {
                using (GetObject go = new GetObject())
                {
                    go.GeometryFilter = ObjectType.TextDot;
                    go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdSelectLabelsPrompt"));
                    // Labels stay optional even after answering yes: zero text dots are accepted
                    // and only a cancel ends the command.
                    if (go.GetMultiple(0, 0) == GetResult.Cancel)
                    {
                        RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                        return go.CommandResult();
                    }
                    textObjRefs = go.Objects();
                }
            }

            // Fixed values passed unchanged to TalvidorDesignTools25D as its x and y bounds; no
            // prompt changes them.
            int xBound = 1820;
            int yBound = 910;

            List<Brep> breps = new List<Brep>();
            List<List<Curve>> grooveCrvs = new List<List<Curve>>();
            List<TextDot> texts = new List<TextDot>();

            List<List<ObjRef>> allAttachedCrvObjRefs = new List<List<ObjRef>>();
            List<ObjRef> attachedTextObjRefs = new List<ObjRef>();
            Dictionary<Brep, ObjRef> brepToObjRef = new Dictionary<Brep, ObjRef>();
            // The checks and the sender below work on the lists filled here, except the
            // side-pocket loop, which re-reads solids from objRefs.
            TalvidorDesignToolsUtility.GetAttachedObjects(objRefs, crvObjRefs, textObjRefs, out breps, out grooveCrvs, out texts, out allAttachedCrvObjRefs, out attachedTextObjRefs, out brepToObjRef);

            // チェック

            // アラインメントチェック
            RhinoApp.WriteLine("チェックを実行中。。。部材アラインメント");
            // Each check stops at its first failure with a message and Cancel, so later checks
            // only see sets that passed the earlier ones; 0.01 is the tolerance given to the
            // bottom-height check.
            if (!TalvidorDesignToolsUtility.ValidateBrepsBottomHeight(breps, 0.01))
            {
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartFloatingError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }
            // 部材最大厚みチェック
            RhinoApp.WriteLine("チェックを実行中。。。部材最大厚み");
            // 300 is the limit passed to the thickness check.
            if (!TalvidorDesignToolsUtility.ValidateBrepsThickness(breps, 300))
            {
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartTooThickError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }
            // 部材厚みチェック
            double maxThickness;
            RhinoApp.WriteLine("チェックを実行中。。。部材厚み");
            // The same call that rejects mixed thicknesses also fills maxThickness.
            if (!TalvidorDesignToolsUtility.ValidateBrepsDifferentThickness(breps, out maxThickness))
            {
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdDifferentThicknessError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }

            // サイドポケットなしチェック
            RhinoApp.WriteLine("チェックを実行中。。。サイドポケット");
            int partCount = objRefs.Length;
            int partNum = 0;
            // Iterates the original selections rather than the breps list, taking each solid again
            // from its ObjRef.
            foreach (ObjRef objRef in objRefs)
            {
                partNum++;
                Brep brep = objRef.Brep();
                var brepSize = TalvidorDesignToolsUtility.GetBrepSize(brep);

                // A part must pass the planarity test against its bottom surface before its side
                // pockets are tested, with 0.001 as the side-pocket tolerance.
                if (!TalvidorDesignToolsUtility.IsBrepPlanarWRTBottomSurface(brep))
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdCurvedSurfaceError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                if (TalvidorDesignToolsUtility.HasSidePocketWithoutObjectRotating(brep, 0.001))
                {
                    Dialogs.ShowMessage( TalvidorToolsPlugin.GetLocalizedString("CmdSidePocketError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                // Progress prints for the first part and every fifth part. With 12 parts it prints
                // at 1, 5 and 10, so the last part is only reported when its number is a multiple
                // of five.
                if ((partNum == 1) || (partNum % 5 == 0))
                {
                    RhinoApp.WriteLine("チェックを実行中。。。サイドポケット [" + partNum.ToString() + "/" + partCount.ToString() + "]");
                }
            }

            // 送信

            RhinoApp.WriteLine("Emarfに送信中。。。");
            TalvidorDesignTools25D tool = new TalvidorDesignTools25D(doc, breps, grooveCrvs, texts, xBound, yBound, grooveDepth, brepToObjRef);
            tool.Run();

            // Success is returned once Run returns; no outcome of the send is inspected here.
            return Result.Success;
        }

        /// <summary>
        /// Prompts for a whole number. The strict lower limit of 0 and the inclusive upper limit
        /// allow 1 through max, for example 1 to 10 when max is 10. It returns -1 when the prompt
        /// does not succeed, which lies outside that range so callers can tell it apart.
        /// </summary>
        private int GetIntegerInput(string prompt, int max, int val)
        {
            var gi = new GetInteger();
            gi.SetCommandPrompt(prompt);
            gi.SetLowerLimit(0, true);
            gi.SetUpperLimit(max, false);
            gi.SetDefaultNumber(val);
            gi.Get();
            if (gi.CommandResult() != Result.Success)
            {
                return -1;
            }

            return gi.Number();
        }
    }
}
