/*
 * Lays out the selected Breps on sheets, optionally with grooving curves and text-dot labels that
 * move along with them. It first asks for the sheet size and whether to copy or replace, then
 * passes everything to Alignment.AlignObjects. GetAttachedObjects sorts the picked curves and dots
 * into per-Brep groups. The aligner's output lists are then read back by the same index as the
 * Brep selection. Copies get attributes built from their source according to the inherit options,
 * while replace mode swaps geometry in place. Objects that were written are collected and selected
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using AlvoZo.Classes.Hozo;


namespace AlvoZo
{
    /// <summary>
    /// emAlignコマンドの本体。部材のピッチ・幅木出し・カチ合わせを自動で行う。
    /// </summary>
    public class AlignObjectsCommand : Command
    {
        private static AlignObjectsCommand _instance;

        /// <summary>
        /// Sheet width and height. Each run offers the current values as prompt defaults and stores
        /// what is entered, so a later run on this instance starts from the last sheet size.
        /// </summary>
        private double binXValue = 1820;
        private double binYValue = 910;

        private struct AttributeInheritOptions
        {
            public bool InheritName;
            public bool InheritColor;
            public bool InheritLayer;
        }

        public AlignObjectsCommand()
        {
            _instance = this;
        }

        public static AlignObjectsCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            // The emLab-prefixed name is used only when the assembly title equals the lab title
            // string; any other title gives emAlign.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab" ? "emLabAlign" : "emAlign"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // オブジェクトを事前に選択させる場合はPreselectを追加
            var oGetBrep = new GetObject();
            oGetBrep.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AlignSelectObjectsPrompt"));

            oGetBrep.EnablePreSelect(true, true);
            oGetBrep.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
            oGetBrep.GetMultiple(1, 0);

            if (oGetBrep.CommandResult() != Result.Success)
            {
                return Result.Cancel;
            }

            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            var objRef_Brep = oGetBrep.Objects();

            // These start as empty arrays, so answering No to the groove or label question still
            // passes non-null arrays to GetAttachedObjects.
            var objRef_Groovs = new Rhino.DocObjects.ObjRef[0];
            var objRef_Labels = new Rhino.DocObjects.ObjRef[0];

            var hasGroove = false;
            using (GetString grooveResult = new GetString())
            {
                grooveResult.SetDefaultString("No");
                grooveResult.SetCommandPromptDefault("No");
                grooveResult.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AlignHasGroovingPrompt"));
                if (grooveResult.Get() != GetResult.String) { RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled")); return Result.Cancel; }
                string resultString = grooveResult.StringResult();
                // Only these four exact spellings count as Yes; any other text, including "YES",
                // leaves hasGroove false.
                if (resultString == "Yes" || resultString == "Y" || resultString == "yes" || resultString == "y")
                {
                    hasGroove = true;
                }
            }
            if (hasGroove)
            {
                using (var oGetGroove = new GetObject())
                {
                    oGetGroove.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                    oGetGroove.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AlignSelectGrooveCurvesPrompt"));

                    // Zero curves are allowed here. Only an explicit Cancel aborts, and any other
                    // result continues with whatever Objects() returns.
                    if (oGetGroove.GetMultiple(0, 0) == GetResult.Cancel) { RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled")); return Result.Cancel; }

                    objRef_Groovs = oGetGroove.Objects();
                }
            }

            var hasLabel = false;
            using (GetString LabelResult = new GetString())
            {
                LabelResult.SetDefaultString("No");
                LabelResult.SetCommandPromptDefault("No");
                LabelResult.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AlignHasLabelPrompt"));
                // Unlike the groove question, cancelling here returns the getter's own command
                // result rather than Result.Cancel.
                if (LabelResult.Get() != GetResult.String) { RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled")); return LabelResult.CommandResult(); }
                string resultString = LabelResult.StringResult();
                if (resultString == "Yes" || resultString == "Y" || resultString == "yes" || resultString == "y")
                {
                    hasLabel = true;
                }
            }
            if (hasLabel)
            {
                using (var oGetLabel = new GetObject())
                {
                    oGetLabel.GeometryFilter = Rhino.DocObjects.ObjectType.TextDot;
                    oGetLabel.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AlignSelectLabelsPrompt"));

                    if (oGetLabel.GetMultiple(0, 0) == GetResult.Cancel) { RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled")); return oGetLabel.CommandResult(); }

                    objRef_Labels = oGetLabel.Objects();
                }
            }

            // Get new Bin values
            binXValue = GetNumberInput(TalvidorToolsPlugin.GetLocalizedString("AlignBinXPrompt"), 2440, binXValue);
            // -1 from GetNumberInput means the prompt did not succeed. Because 0 and below are
            // refused, a real entry is never negative. The width is limited to values above 0 and
            // up to 2440.
            if (binXValue < 0) { return Result.Cancel; }
            // The height follows the same rule with an upper limit of 1220, so 1220 is accepted
            // and 1221 is refused by the prompt.
            binYValue = GetNumberInput(TalvidorToolsPlugin.GetLocalizedString("AlignBinYPrompt"), 1220, binYValue);
            if (binYValue < 0) { return Result.Cancel; }

            var copyObject = false;
            using (GetString copyResult = new GetString())
            {
                copyResult.SetDefaultString("Yes");
                copyResult.SetCommandPromptDefault("Yes");
                copyResult.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AlignCopyObjectsPrompt"));
                if (copyResult.Get() != GetResult.String) { RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled")); return Result.Cancel; }
                string resultString = copyResult.StringResult();
                if (resultString == "Yes" || resultString == "Y" || resultString == "yes" || resultString == "y")
                {
                    copyObject = true;
                }
            }

            // All three flags start true. In replace mode they are neither asked nor used, because
            // attributes are built only for copies.
            var inheritName = true;
            var inheritColor = true;
            var inheritLayer = true;
            if (copyObject)
            {
                // Because of short-circuit order, a cancel on the name prompt skips the color and
                // layer prompts, and any cancel ends the whole command.
                if (!TryGetYesNo(TalvidorToolsPlugin.GetLocalizedString("AlignInheritNamePrompt"), true, out inheritName) ||
                    !TryGetYesNo(TalvidorToolsPlugin.GetLocalizedString("AlignInheritColorPrompt"), true, out inheritColor) ||
                    !TryGetYesNo(TalvidorToolsPlugin.GetLocalizedString("AlignInheritLayerPrompt"), true, out inheritLayer))
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
            }

            var attributeOptions = new AttributeInheritOptions
            {
                InheritName = inheritName,
                InheritColor = inheritColor,
                InheritLayer = inheritLayer
            };

            var breps = new List<Brep>();
            var crvs = new List<List<Curve>>();
            var dots = new List<TextDot>();
            var objRef_pCrvsList = new List<List<Rhino.DocObjects.ObjRef>>();
            var objRef_Dots = new List<Rhino.DocObjects.ObjRef>();

            var objRefToBrepDict = new Dictionary<Brep, Rhino.DocObjects.ObjRef>();

            TalvidorDesignToolsUtility.GetAttachedObjects(objRef_Brep, objRef_Groovs, objRef_Labels, out breps, out crvs, out dots, out objRef_pCrvsList, out objRef_Dots, out objRefToBrepDict);

            var countNG = 0;
            var sheetCount = 0;
            // Run reports through countNG the number of parts it could not align; that count is
            // printed below when nonzero.
            var aligner = new Alignment.AlignObjects(doc, breps, crvs, dots, binXValue, binYValue, 6.35, 33.65);
            aligner.Run(true, true, ref countNG, ref sheetCount);
            if (countNG > 0)
            {
                RhinoApp.WriteLine("emAlign出来ないパーツ" + countNG.ToString() + "個ありました。");
            }

            var processedObjects = new List<Guid>();

            // Entry i of aligner.objs, textDots and crvs is treated as belonging to selected Brep
            // i, so those lists must follow the order of objRef_Brep.
            for (var i = 0; i < objRef_Brep.Length; i++)
            {
                var oBrep = objRef_Brep[i];
                var newBrep = aligner.objs[i];
                // The Brep's layer is read once and reused for its dot and curves. With
                // InheritLayer on, attached dots and curves therefore land on the Brep's layer
                // rather than their own.
                var layerIndex = oBrep.Object().Attributes.LayerIndex;

                if (copyObject) // 複製モード
                {
                    var newAttr = BuildInheritedAttributes(doc, oBrep.Object().Attributes, layerIndex, attributeOptions);
                    var newId = doc.Objects.AddBrep(newBrep, newAttr);
                    // Guid.Empty means the aligned Brep was not added. In that case the source
                    // Brep is duplicated and rebuilt if it fails validation, then added. Replace
                    // then swaps its geometry for newBrep, so the new object carries the aligned
                    // shape with the inherited attributes.
                    if (newId == Guid.Empty)
                    {
                        Rhino.Geometry.Brep p_copyBrep = (Rhino.RhinoDoc.ActiveDoc.Objects.Find(oBrep.ObjectId)).Geometry as Rhino.Geometry.Brep;
                        Rhino.Geometry.Brep p_cleandBrep = p_copyBrep.DuplicateBrep();
                        string p_log = "";
                        if (!p_cleandBrep.IsValidWithLog(out p_log))
                        {
                            // RebuildBrep can return null when no face has an area above 0.1; the
                            // part is then not added.
                            p_cleandBrep = RebuildBrep(p_cleandBrep, 0.1);
                        }
                        newId = p_cleandBrep != null ? doc.Objects.AddBrep(p_cleandBrep, newAttr) : Guid.Empty;
                        if (newId != Guid.Empty)
                        {
                            Rhino.DocObjects.ObjRef p_objref = new Rhino.DocObjects.ObjRef(doc.Objects.Find(newId));
                            doc.Objects.Replace(p_objref, newBrep);
                        }
                    }
                    // A copy that still failed is skipped and not selected at the end.
                    if (newId != Guid.Empty)
                    {
                        processedObjects.Add(newId);
                    }
                }
                else // 置き換えモード（元のオブジェクトを置き換える）
                {
                    // Replace keeps the object's id, so the original id is what gets selected.
                    doc.Objects.Replace(oBrep, newBrep);
                    processedObjects.Add(oBrep.ObjectId);
                }

                // Handle dot
                var d = aligner.textDots[i];
                if (d != null)
                {
                    if (copyObject)
                    {
                        // GetSourceAttributes returns null when objRef_Dots has no entry at i. The
                        // dot then gets default attributes plus, if inherited, the Brep's layer.
                        var sourceDotAttr = GetSourceAttributes(objRef_Dots, i);
                        var dotAttr = BuildInheritedAttributes(doc, sourceDotAttr, layerIndex, attributeOptions);
                        var newDotId = doc.Objects.AddTextDot(d, dotAttr);
                        if (newDotId != Guid.Empty)
                        {
                            processedObjects.Add(newDotId);
                        }
                    }
                    else
                    {
                        // Replace mode indexes objRef_Dots directly, so it expects a source dot
                        // reference at every index whose aligned dot is non-null.
                        doc.Objects.Replace(objRef_Dots[i], d);
                        processedObjects.Add(objRef_Dots[i].ObjectId);
                    }
                }

                // Handle curves
                var cs = aligner.crvs[i];
                for (var j = 0; j < cs.Count; j++)
                {
                    if (copyObject)
                    {
                        // The outer check covers a missing curve group for Brep i, and
                        // GetSourceAttributes covers a missing curve j within that group. Either
                        // case gives null, leaving only layer inheritance.
                        var sourceCurveAttr = (i < objRef_pCrvsList.Count) ? GetSourceAttributes(objRef_pCrvsList[i], j) : null;
                        var curveAttr = BuildInheritedAttributes(doc, sourceCurveAttr, layerIndex, attributeOptions);
                        var newCurveId = doc.Objects.AddCurve(cs[j], curveAttr);
                        if (newCurveId != Guid.Empty)
                        {
                            processedObjects.Add(newCurveId);
                        }
                    }
                    else
                    {
                        doc.Objects.Replace(objRef_pCrvsList[i][j], cs[j]);
                        processedObjects.Add(objRef_pCrvsList[i][j].ObjectId);
                    }
                }
            }

            // 処理されたオブジェクトを選択状態にする（画面更新）
            doc.Objects.Select(processedObjects);
            doc.Views.Redraw();

            return Result.Success;
        }

        /// <summary>
        /// Asks a Yes/No question and writes the answer to value. It returns false only when the
        /// prompt yields no string, leaving value at the default. Otherwise "Yes" or "Y" in any
        /// letter case gives true and other text gives false: "y" is true, while "n" or "ok" is
        /// false.
        /// </summary>
        private static bool TryGetYesNo(string prompt, bool defaultYes, out bool value)
        {
            value = defaultYes;
            using (var optionGet = new GetString())
            {
                var defaultValue = defaultYes ? "Yes" : "No";
                optionGet.SetDefaultString(defaultValue);
                optionGet.SetCommandPromptDefault(defaultValue);
                optionGet.SetCommandPrompt(prompt);
                if (optionGet.Get() != GetResult.String)
                {
                    return false;
                }
                var result = optionGet.StringResult();
                value = string.Equals(result, "Yes", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(result, "Y", StringComparison.OrdinalIgnoreCase);
                return true;
            }
        }

        /// <summary>
        /// Returns null when the list is null, the index is out of range, or the reference or its
        /// object is null. Callers can therefore pass lists shorter than their loop without
        /// checking.
        /// </summary>
        private static Rhino.DocObjects.ObjectAttributes GetSourceAttributes(IList<Rhino.DocObjects.ObjRef> objRefs, int index)
        {
            if (objRefs == null || index < 0 || index >= objRefs.Count)
            {
                return null;
            }
            return objRefs[index]?.Object()?.Attributes;
        }

        /// <summary>
        /// Starts from the document's default attributes. The layer comes from layerIndex rather
        /// than from sourceAttributes, and it is applied even when sourceAttributes is null. Name
        /// and color are copied only when a source exists. Color copies ColorSource together with
        /// ObjectColor, because ObjectColor alone does not show while the color source is by layer.
        /// </summary>
        private static Rhino.DocObjects.ObjectAttributes BuildInheritedAttributes(RhinoDoc doc, Rhino.DocObjects.ObjectAttributes sourceAttributes, int layerIndex, AttributeInheritOptions options)
        {
            var newAttr = doc.CreateDefaultAttributes();

            if (options.InheritLayer)
            {
                newAttr.LayerIndex = layerIndex;
            }

            if (sourceAttributes != null)
            {
                if (options.InheritName)
                {
                    newAttr.Name = sourceAttributes.Name;
                }

                if (options.InheritColor)
                {
                    newAttr.ColorSource = sourceAttributes.ColorSource;
                    newAttr.ObjectColor = sourceAttributes.ObjectColor;
                }
            }

            return newAttr;
        }

        // ブレップを再ビルドする関数（緩やかな許容誤差で）
        private Brep RebuildBrep(Brep originalBrep, double tolerance)
        {
            // ブレップの個々の面を抽出して、個別にブレップを作成
            List<Brep> individualBreps = new List<Brep>();
            // Each face is duplicated into its own Brep. The tolerance serves both as the minimum
            // face area and as the join and merge tolerance. With 0.1, a face of area 0.05 is
            // dropped, while a face of area 5 is kept if its duplicate is valid.
            foreach (BrepFace face in originalBrep.Faces)
            {
                // 面積が小さい面は無視するなど、条件付けが必要な場合は以下で行う
                var massProps = AreaMassProperties.Compute(face);
                if (massProps != null && massProps.Area > tolerance)
                {
                    Brep duplicatedFace = face.DuplicateFace(true);  // 複製して、編集可能にする
                    if (duplicatedFace != null && duplicatedFace.IsValid)
                    {
                        individualBreps.Add(duplicatedFace);
                    }
                }
            }

            if (individualBreps.Count == 0)
            {
                return null;
            }

            // Breps を結合し、単一の Brep を作成 (Join → 必要なら Merge)
            Brep[] joinedBreps = Brep.JoinBreps(individualBreps, tolerance);

            if (joinedBreps != null && joinedBreps.Length > 0)
            {
                // If the join yields several pieces, only the first is returned and the rest are
                // discarded.
                return joinedBreps[0];  // 最初の結合済みブレップを返す
            }
            // This is reached only when the join gives null or nothing. Merging gathers the faces
            // into one Brep without joining their edges.
            return Brep.MergeBreps(individualBreps, tolerance);
        }
        /// <summary>
        /// Accepts numbers above 0 up to and including max, with val as the default. -1 is returned
        /// when the prompt does not succeed, and since 0 and below are refused, it cannot be
        /// mistaken for an entry.
        /// </summary>
        private double GetNumberInput(string prompt, double max, double val)
        {
            var gn = new GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetLowerLimit(0, true);
            gn.SetUpperLimit(max, false);
            gn.SetDefaultNumber(val);

            gn.Get();

            if (gn.CommandResult() != Result.Success) { return -1; }

            return gn.Number();
        }
    }
}
