/*
 * Joins selected polysurfaces where they interfere: it detects the overlaps into a payload
 * collection, generates joint breps and previews them in wireframe through a display conduit. The
 * user can change one offset for all payloads or, through labelled text dots, the finger count and
 * length of a single joint surface. Every change mutates the shared payloads and regenerates the
 * preview. On confirmation each selected object whose list index appears in the generated
 * dictionary is replaced by its new brep.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlvoZo;
using AlvoZo.Helpers.Input;
using AlvoZo.Joint;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using AlvoZo.Helpers.Text;
using System.Drawing;
using AlvoZo.Display;
using AlvoZo.Classes.Hozo;
using AlvoZo.Settings;

namespace AlvoZo
{
    public class HozoCommand : Command
    {
        /// <summary>
        /// Each construction overwrites the static slot, so Instance returns the most recently
        /// created command.
        /// </summary>
        public HozoCommand()
        {
            _instance = this;
        }

        public static HozoCommand Instance => _instance;

        public override string EnglishName
        {
            get
            {
                // The name depends on the assembly title: a build titled TalvidorDesignToolsLab
                // registers the command under the lab name, and any other title registers it under
                // the plain one.
                string name = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
                if (name == "TalvidorDesignToolsLab")
                {
                    return "emLabJointHozo";
                }
                return "emJointHozo";
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var tolerance = doc.ModelAbsoluteTolerance;

            // SelectParts always assigns tolerance, either from the stored setting or from the
            // value the user typed into its option, and that value drives interference detection.
            if (!SelectParts(doc, out var objRefs, out tolerance))
            {
                return Result.Cancel;
            }

            // ApplyHozo reads the generated brep keys as positions in objRefs, so this list must
            // keep the selection order.
            var allBreps = objRefs.Select(objRef => objRef.Brep()).ToList();
            try
            {
                //干渉部を検知
                var payloads = HozoPayloadCollection.NewWithDetection(allBreps, tolerance);
                // Every payload starts at DefaultOffset, 0.1, before the first preview, and the
                // offset option below reads its start value back through GetOffset.
                payloads.UpdateAllOffset(DefaultOffset);

                Dictionary<int, Brep> generatedBreps;

                //表示モードをワイヤーフレームに変更
                using (var viewModeSwitcher = new ViewModeSwitcher(doc, "Wireframe"))
                {
                    // プレビュー表示
                    using (var conduit = new MultiHozoDisplayConduit())
                    {
                        // generatedBreps is captured by the option callbacks and the detail
                        // button, so whichever regeneration ran last decides what ApplyHozo
                        // receives.
                        generatedBreps = GenerateMultiHozo(payloads, conduit);
                        SetHozoPreview(generatedBreps, conduit);

                        string prompt = TalvidorToolsPlugin.GetLocalizedString("ConfirmPrompt");

                        var detailButton = new CustomButton(TalvidorToolsPlugin.GetLocalizedString("HozoOptionText_DetailSetting"), () =>
                        {
                            // The settings loop returns its own regenerated breps through the out
                            // argument, and only a true result counts as Success for the button.
                            return ConfigureHozoSettings(doc, payloads, out generatedBreps, conduit) ? Result.Success : Result.Cancel;
                        });

                        // The offset can range from 0 to 1; each change reapplies it to every
                        // payload and rebuilds the whole preview.
                        var offsetOption = new CustomDoubleOption(OffsetOptionName, 0, 1, payloads.GetOffset());
                        offsetOption.ValueChanged += (value) =>
                        {
                            payloads.UpdateAllOffset(value);
                            generatedBreps = GenerateMultiHozo(payloads, conduit);
                            SetHozoPreview(generatedBreps, conduit);
                        };

                        var options = new List<ICustomOption> { offsetOption, detailButton };
                        var continueGetting = CustomGetters.GetCustomOptions(prompt, options);
                        // Only Cancel aborts; any other result leaves both using blocks, which
                        // disposes the conduit and the view-mode switcher, before the breps are
                        // applied.
                        if (continueGetting == Result.Cancel)
                        {
                            return Result.Cancel;
                        }
                    }
                }

                ApplyHozo(doc, objRefs, generatedBreps);
            }
            catch (Exception e)
            {
                // Any exception from detection, generation or replacement ends the command with a
                // Failure result and shows its message and stack trace.
                Dialogs.ShowMessage(e.Message + "\n" + e.StackTrace, "Error");
                return Result.Failure;
            }
            return Result.Success;
        }

        /// <summary>
        /// Returns false and leaves objRefs null when the pick does not succeed or yields no array;
        /// the tolerance option is attached to the same prompt.
        /// </summary>
        private bool SelectParts(RhinoDoc doc, out List<ObjRef> objRefs, out double tolerance)
        {
            objRefs = null;

            tolerance = TalvidorAppSettings.HozoToleranceSetting;
            var toleranceOption = new OptionDouble(tolerance);

            var (result, objectArray) = CustomGetters.GetCustomObjectMultiple(
                doc,
                SelectPartsPrompt,
                ObjectType.PolysrfFilter,
                2,
                0,
                (go) => go.AddOptionDouble(ToleranceText, ref toleranceOption));

            // The selection is cleared before the result is checked, so it is dropped on cancel as
            // well as on success.
            doc.Objects.UnselectAll();
            if (result != Result.Success)
            {
                return false;
            }

            if (objectArray == null)
            {
                return false;
            }

            objRefs = objectArray.ToList();

            // The value is read after the pick ends, so an edit made to the tolerance option
            // during selection is the one returned.
            tolerance = toleranceOption.CurrentValue;
            return true;
        }

        /// <summary>
        /// Lets the user tune one joint surface at a time. Each entry of every payload's
        /// osuHozoSurfaces gets a labelled text dot at its first surface. A loop then regenerates
        /// the preview, waits for a dot and opens that surface's finger options. Enter returns true
        /// with the latest breps; cancelling, or leaving the finger options without Success,
        /// returns false.
        /// </summary>
        private bool ConfigureHozoSettings(RhinoDoc doc, HozoPayloadCollection payloads, out Dictionary<int, Brep> generatedBreps, MultiHozoDisplayConduit conduit)
        {
            using var textDotManager = new TextDotManager(doc);

            //TextDotの属性を作成
            var attr = new ObjectAttributes();
            attr.ObjectColor = Color.LightGreen;
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.LayerIndex = doc.Layers.CurrentLayerIndex;

            //TextDotのIDと、対応するhozoPayload, osuHozoSurfaceのindexを保持する辞書
            Dictionary<Guid, Tuple<int, int>> textDotIDToIndexDictionary = new Dictionary<Guid, Tuple<int, int>>();

            //Commandでのalphabetカウント
            int alphabetCount = 0;

            //TextDotを作成
            for (int payloadCount = 0; payloadCount < payloads.Count(); payloadCount++)
            {
                var payload = payloads.ElementAt(payloadCount).Payload;

                for (int surfaceCount = 0; surfaceCount < payload.osuHozoSurfaces.Count; surfaceCount++)
                {
                    var surface = payload.osuHozoSurfaces[surfaceCount].Surfaces[0];
                    // The dot sits at the midpoint of the surface's parameter domains, not at its
                    // area centre; for u in [0,10] and v in [0,4] it is PointAt(5, 2).
                    var midPoint3d = surface.PointAt(surface.Domain(0).Mid, surface.Domain(1).Mid);
                    //alphabetCount を alphabet に変換してテキスト表示
                    var alpha = TextHelpers.GenerateAlphabetLabel(alphabetCount);

                    var dotGuid = textDotManager.AddTextDot(midPoint3d, $"hozo-{alpha}", attr);
                    textDotIDToIndexDictionary[dotGuid] = new Tuple<int, int>(payloadCount, surfaceCount);

                    alphabetCount++;
                }
            }

            //TextDot生成失敗したら、処理止める
            if (textDotIDToIndexDictionary.Count == 0)
            {
                // No dot means no payload had any joint surface; the exception leaves this method
                // through the detail button's callback.
                throw new Exception("Failed to generate TextDot: payload count: " + payloads.Count().ToString() + ", osuHozoSurfaces count: " + payloads.ElementAt(0).Payload.osuHozoSurfaces.Count.ToString());
            }

            while (true)
            {
                // Because regeneration happens at the top of each pass, the out value already
                // holds the latest finger settings when Enter ends the loop.
                generatedBreps = GenerateMultiHozo(payloads, conduit);
                SetHozoPreview(generatedBreps, conduit);

                var getLabel = new GetObject();
                getLabel.SetCommandPrompt(SelectHozoPrompt);
                getLabel.GeometryFilter = ObjectType.TextDot;
                getLabel.AcceptNothing(true);
                getLabel.EnablePreSelect(false, true);

                getLabel.SetCustomGeometryFilter((rhinoObject, geometry, componentIndex) =>
                {
                    // Only dots made by this manager can be picked, so the dictionary lookup below
                    // finds the picked id.
                    return textDotManager.Contains(rhinoObject.Id);
                });

                var getObjectResult = getLabel.Get();

                //Enterだったら、処理抜ける
                if (getObjectResult == GetResult.Nothing)
                {
                    return true;
                }

                //キャンセルしたら処理終了して戻っていく
                if (getObjectResult == GetResult.Cancel)
                {
                    RhinoApp.WriteLine("キャンセルされました。");
                    return false;
                }

                if (getLabel.ObjectCount > 0)
                {
                    var objRef = getLabel.Object(0);

                    //対応するhozoPayload, osuHozoSurfaces のindex を思い出す
                    var hozoIndex = textDotIDToIndexDictionary[objRef.ObjectId].Item1;
                    var surfaceIndex = textDotIDToIndexDictionary[objRef.ObjectId].Item2;

                    var hozoPayload = payloads.ElementAt(hozoIndex).Payload;

                    if (surfaceIndex >= 0)
                    {
                        // The finger count ranges from MinimumFingerCount, 0, up to this surface's
                        // entry in maxFingerNumList, and starts at its current count.
                        var fingerNumOption = new CustomIntegerOption(FingerCountOptionName, MinimumFingerCount, hozoPayload.maxFingerNumList[surfaceIndex], hozoPayload.fingerNumList[surfaceIndex]);
                        fingerNumOption.ValueChanged += (value) =>
                        {
                            hozoPayload.SetFingerNum(surfaceIndex, value);
                            var previewBreps = GenerateMultiHozo(payloads, conduit);
                            SetHozoPreview(previewBreps, conduit);
                        };

                        // The finger length ranges from 0 up to mesuThickness and starts at this
                        // surface's current length.
                        var fingerLengthOption = new CustomDoubleOption(FingerLengthOptionName, MinimumFingerLength, hozoPayload.mesuThickness, hozoPayload.fingerLengthList[surfaceIndex]);
                        fingerLengthOption.ValueChanged += (value) =>
                        {
                            hozoPayload.SetFingerLength(surfaceIndex, value);
                            var previewBreps = GenerateMultiHozo(payloads, conduit);
                            SetHozoPreview(previewBreps, conduit);
                        };

                        //ほぞ数と長さを変更するオプションを表示
                        var options = new List<ICustomOption> { fingerNumOption, fingerLengthOption };
                        var continueGetting = CustomGetters.GetCustomOptions(HozoOptionText_DetailSetting, options);

                        //キャンセルとか、Enterが押されたら、処理終了
                        if (continueGetting != Result.Success)
                        {
                            // A false result makes the detail button report Cancel to the
                            // confirmation prompt.
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each selected object whose index has a generated brep; objects without a key
        /// keep their original geometry. A null dictionary only prints the failure message, and the
        /// views are redrawn in both cases.
        /// </summary>
        private void ApplyHozo(RhinoDoc doc, List<ObjRef> objRefs, Dictionary<int, Brep> generatedBreps)
        {
            if (generatedBreps != null)
            {
                for (int i = 0; i < objRefs.Count; i++)
                {
                    if (generatedBreps.ContainsKey(i))
                    {
                        doc.Objects.Replace(objRefs[i], generatedBreps[i]);
                    }
                }
            }
            else
            {
                RhinoApp.WriteLine(HozoGenerationFailedMessage);
            }
            doc.Views.Redraw();
        }

        private Dictionary<int, Brep> GenerateMultiHozo(HozoPayloadCollection payloads, MultiHozoDisplayConduit conduit)
        {
            var hozoGenerator = new MultiHozoGenerator();
            return hozoGenerator.GenerateHozo(payloads);
        }

        private void SetHozoPreview(Dictionary<int, Brep> generatedBreps, MultiHozoDisplayConduit conduit)
        {
            // Only the brep values go to the conduit; the index keys matter only when the breps
            // are applied.
            conduit.SetPreview(generatedBreps.Values.ToList());
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        // リソース
        private static readonly string SelectPartsPrompt = TalvidorToolsPlugin.GetLocalizedString("SelectPartsPrompt");
        private static readonly string OffsetOptionName = TalvidorToolsPlugin.GetLocalizedString("HozoOptionText_HoleOffset");
        private static readonly string FingerCountOptionName = TalvidorToolsPlugin.GetLocalizedString("HozoOptionText_HozoCount");
        private static readonly string FingerLengthOptionName = TalvidorToolsPlugin.GetLocalizedString("HozoOptionText_FingerLength");
        private static readonly string InvalidFingerCountMessage = TalvidorToolsPlugin.GetLocalizedString("InvalidFingerCountMessage");
        private static readonly string HozoCountSetMessage = TalvidorToolsPlugin.GetLocalizedString("HozoCountSetMessage");
        private static readonly string HozoGenerationFailedMessage = TalvidorToolsPlugin.GetLocalizedString("HozoGenerationFailedMessage");
        private static readonly string SelectHozoPrompt = TalvidorToolsPlugin.GetLocalizedString("SelectHozoPrompt");

        private static readonly string HozoOptionText_DetailSetting = TalvidorToolsPlugin.GetLocalizedString("HozoOptionText_DetailSetting");
        private static readonly string ToleranceText = TalvidorToolsPlugin.GetLocalizedString("ToleranceText");
        
        //定数
        private const double DefaultOffset = 0.1;
        private const double MinimumFingerLength = 0;
        private const int MinimumFingerCount = 0;
        private static HozoCommand _instance;

    }
}
