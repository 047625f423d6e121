/*
 * Collects solids, optional groove curves with a depth and optional text-dot labels, then runs the
 * alignment step. It rejects mixed thicknesses, curved bottoms and side pockets, and opens a
 * non-modal dialog panel holding the selections. After the panel is shown, the embedded
 * TalvidorDesignToolsInfo.json is read to find the fillet radius for the common thickness, and the
 * thickness and board size are pushed into the panel. The panel lives in the Form property between
 * runs. OnFormClosed is the only place that disposes it and resets Form to null, and a new run
 * closes any open panel before building its own.
 */
using AlvoZo.Classes;
using AlvoZo.Classes.OAuth;
using AlvoZo.Functions;
using AlvoZo.Functions.OAuth;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AlvoZo
{
    public class TalvidorDesignToolsDialogCommand : Command
    {
        /// <summary>
        /// Set by each constructor call; Instance returns the most recently constructed command, or
        /// null before any exists.
        /// </summary>
        private static TalvidorDesignToolsDialogCommand _instance;
        /// <summary>
        /// Holds the open panel across runs of the command; null means no panel is open.
        /// </summary>
        private TalvidorDesignToolsDialogPanel Form { get; set; }

        public TalvidorDesignToolsDialogCommand()
        {
            _instance = this;
        }

        ///<summary>The only instance of the TalvidorDesignToolsDialogCommand.</summary>
        public static TalvidorDesignToolsDialogCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { 
                // The command name is picked from the assembly title on each read, so differently
                // titled builds expose different names.
                if (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab")
                    return "talvidorLab";
                else
                    return "talvidor";
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double thickness;
            // 1. Brep 選択
            var goBrep = new GetObject
            {
                GeometryFilter = ObjectType.Brep
            };
            goBrep.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdSelectObjectsPrompt"));
            // Objects selected before the command starts are accepted too, so the prompt can
            // finish without asking.
            goBrep.EnablePreSelect(true, true);
            goBrep.GetMultiple(1, 0);
            // Any result other than Success, including a cancelled pick, ends the command with
            // Cancel.
            if (goBrep.CommandResult() != Result.Success) return Result.Cancel;
            // The picks are already held by goBrep, so the document selection can be cleared
            // before the following prompts.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            var objRefs = goBrep.Objects();
            var crvObjRefs = new ObjRef[0];
            // ptObjRefs stays empty in this command and is handed to the panel as an empty array.
            var ptObjRefs = new ObjRef[0];
            var textObjRefs = new ObjRef[0];

            // 2. 溝あり判定（Yes/No）
            var hasGrooving = false;
            var gsGrooving = new GetString();
            gsGrooving.SetDefaultString("No");
            gsGrooving.SetCommandPromptDefault("No ");
            gsGrooving.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdHasGroovingPrompt"));
            if (gsGrooving.Get() != GetResult.String)
            {
                RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                return Result.Cancel;
            }
            var rsGrooving = gsGrooving.StringResult();
            // Only these four exact answers turn grooving on; YES or ok leave it off.
            if (rsGrooving == "Yes" || rsGrooving == "Y" || rsGrooving == "yes" || rsGrooving == "y")
            {
                hasGrooving = true;
            }
            // Stays 4.0 when grooving is declined; either way it reaches the panel as crvDeepness.
            var crvDeepness = 4.0;
            // 2.1. 溝あり判定（Yes/No）
            if (hasGrooving)
            {
                // 3. Curve 選択
                var goCurve = new GetObject
                {
                    GeometryFilter = ObjectType.Curve,
                    GeometryAttributeFilter = GeometryAttributeFilter.AcceptAllAttributes & ~GeometryAttributeFilter.EdgeCurve
                };
                goCurve.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdSelectGrooveCurvesPrompt"));
                if (goCurve.GetMultiple(0, 0) == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                crvObjRefs = goCurve.Objects();

                // 4. 溝の深さ入力
                var gn = new GetNumber();
                // The limit is strict: the depth must be greater than 0.01.
                gn.SetLowerLimit(0.01, true);
                gn.SetDefaultNumber(crvDeepness);
                gn.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdGrooveDepthPrompt"));
                if (gn.Get() == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                crvDeepness = gn.Number();
            }

            // 5. ラベル有無判定（Yes/No）
            var hasLabels = false;
            var gsLabel = new GetString();
            gsLabel.SetDefaultString("No");
            gsLabel.SetCommandPromptDefault("No");
            gsLabel.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdHasLabelPrompt"));
            if (gsLabel.Get() != GetResult.String)
            {
                RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                return gsLabel.CommandResult();
            }
            var rsLabel = gsLabel.StringResult();
            if (rsLabel == "Yes" || rsLabel == "Y" || rsLabel == "yes" || rsLabel == "y")
            {
                hasLabels = true;
            }

            if (hasLabels)
            {
                // 6. TextDot 選択
                var goTextDot = new GetObject
                {
                    GeometryFilter = ObjectType.TextDot
                };
                goTextDot.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("CmdSelectLabelsPrompt"));
                // Zero text dots are accepted; only an explicit cancel ends the command.
                if (goTextDot.GetMultiple(0, 0) == GetResult.Cancel)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return goTextDot.CommandResult();
                }
                textObjRefs = goTextDot.Objects();
            }

            // Same bounds as the 3D command but as doubles, used by the alignment step and later
            // by UpdateBoardSize.
            var xBound = 1820.0;
            var yBound = 910.0;

            var breps = new List<Brep>();
            var grooveCrvs = new List<List<Curve>>();
            var texts = new List<TextDot>();

            var allAttachedCrvObjRefs = new List<List<ObjRef>>();
            var attachedTextObjRefs = new List<ObjRef>();
            var brepToObjRef = new Dictionary<Brep, ObjRef>();
            TalvidorDesignToolsUtility.GetAttachedObjects(objRefs, crvObjRefs, textObjRefs, out breps, out grooveCrvs, out texts, out allAttachedCrvObjRefs, out attachedTextObjRefs, out brepToObjRef);

            // チェック
            // アラインメント
            int unpackedCount = 0;
            int sheetCount = 0;
            // AlignObjects gets the paired lists, the bounds, 6.35 and 33.65; Run fills
            // unpackedCount and sheetCount by reference, and nothing here stops the command based
            // on them.
            var alignObjects = new Alignment.AlignObjects(doc, breps, grooveCrvs, texts, xBound, yBound, 6.35, 33.65);
            alignObjects.Run(false, true, ref unpackedCount, ref sheetCount);

            // ボードの厚みチェック
            if (!TalvidorDesignToolsUtility.ValidateBrepsDifferentThickness(breps, out thickness))
            {
                // The thickness from the check is shown with the error; on success the same value
                // becomes the key looked up in the info file below.
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdDifferentThicknessError") + "\n" + thickness.ToString(), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                return Result.Cancel;
            }

            // Loops over the paired breps list and prints no progress; the first planarity or
            // side-pocket failure ends the command.
            foreach (Brep brep in breps)
            {
                var brepSize = TalvidorDesignToolsUtility.GetBrepSize(brep);
                if (!TalvidorDesignToolsUtility.IsBrepPlanarWRTBottomSurface(brep))
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdCurvedSurfaceError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
                if (TalvidorDesignToolsUtility.HasSidePocketWithoutObjectRotating(brep, 0.001))
                {
                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdSidePocketError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                    return Result.Cancel;
                }
            }

            doc.Views.Redraw();

            // Dialog画面を表示
            // A dialog still open from an earlier run is closed first, restoring that run's parts,
            // so the new dialog holds this run's parts and groove depth.
            Form?.Close();
            // Form is null here only after OnFormClosed has run for any earlier panel; only then
            // is a new panel built with this run's selections.
            if (Form == null)
            {
                Form = new TalvidorDesignToolsDialogPanel(doc)
                {
                    Owner = RhinoEtoApp.MainWindow,
                    objRefs = objRefs,
                    crvObjRefs = crvObjRefs,
                    ptObjRefs = ptObjRefs,
                    textObjRefs = textObjRefs,
                    crvDeepness = crvDeepness
                };
                // The handler is attached before Show, so it runs whenever the panel closes,
                // including the Close calls on the error paths below.
                Form.Closed += OnFormClosed;
                Form.Show();
            }


            // 製造情報ファイルの読込
            var assembly = Assembly.GetExecutingAssembly();
            // Takes the first resource whose name ends with the file name, so the namespace prefix
            // of the embedded resource does not matter.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith("TalvidorDesignToolsInfo.json"));
            if (resourceName == null)
            {
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdInfoFileNotFoundError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                // The panel is already open at this point, so each failure from here on closes it
                // before returning Cancel.
                Form.Close();
                return Result.Cancel;
            }
            string jsonStr;
            using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
            using (var streamReader = new StreamReader(resourceStream))
            {
                jsonStr = streamReader.ReadToEnd();
            }
            var allData = JsonConvert.DeserializeObject<TalvidorDesignToolsInfoData>(jsonStr);

            try
            {
                // Single throws when no entry, or more than one, has exactly this thickness.
                // Comparison is exact double equality, so a thickness of 12.0000001 does not match
                // an entry of 12. Either throw lands in the catch below as an unsupported
                // thickness.
                var talvidorThickness = allData.thicknesses.Where(x => x.value == thickness).Single();
                // The matched entry's fillet_id must select exactly one fillet, whose radius is
                // shown in the panel's mill label.
                var talvidorFillet = allData.fillets.Where(x => x.id == talvidorThickness.fillet_id).Single();
                Form.UpdateMillLabel(talvidorFillet.radius);
            }
            catch (Exception e)
            {
                // The full exception text, stack trace included, is appended to the message.
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("CmdUnsupportedThicknessError") + "\n" + e.ToString(), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                Form.Close();
                return Result.Cancel;
            }

            // Reached only when both lookups succeed.
            Form.UpdateThicknessLabel(thickness);
            Form.UpdateBoardSize(xBound, yBound);
            return Result.Success;
        }

        private void OnFormClosed(object sender, EventArgs e)
        {
            // OnCloseForm runs before Dispose so the panel can still use its state; resetting Form
            // lets the next run build a fresh panel.
            Form.OnCloseForm();
            Form.Dispose();
            Form = null;
        }
    }
}
