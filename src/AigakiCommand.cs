/*
 * Lets the user select two or more polysurfaces and replaces each overlapping pair with reshaped
 * breps, using the entered offset. RunCommand collects input through GetBreps, GetNumberInput and
 * a yes/no string prompt, then passes the selection to Joint.Aigaki, whose RunFindPairs yields
 * index pairs into the selection. With automatic creation, each pair goes to AutoAigaki, which
 * applies a penetration, partial or normal routine to each intersection piece. Otherwise each
 * piece is previewed in wireframe, and the user may swap the section used and flip the direction.
 * Both paths keep results in a list that parallels the selection order and write that list back
 * over the selected document objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;
using AlvoZo.Joint;

namespace AlvoZo
{
    public class AigakiCommand : Command
    {
        static AigakiCommand _instance;
        /// <summary>
        /// Each construction overwrites the static _instance, so Instance returns the most recently
        /// constructed command, or null before any exists.
        /// </summary>
        public AigakiCommand()
        {
            _instance = this;
        }

        ///<summary>The only instance of the AigakiCommand command.</summary>
        public static AigakiCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            // The registered name depends on the assembly's title attribute: exactly
            // "TalvidorDesignToolsLab" gives "emLabJointAigaki", and any other title gives
            // "emJointAigaki".
            get
            {
                var titleAttribute = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>();
                if (titleAttribute.Title == "TalvidorDesignToolsLab")
                {
                    return "emLabJointAigaki";
                }
                else
                {
                    return "emJointAigaki";
                }
            }
        }

        /// <summary>
        /// Kept on the command instance rather than as a local, so the value stored at the end of
        /// one run is offered as the prompt default on the next.
        /// </summary>
        double offsetValue = 0.1;
        /// <summary>
        /// Returns Cancel when a prompt is cancelled or no overlapping pair is found, and Success
        /// otherwise, even if some pairs or pieces produced no change.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjectAttributes attOsu = new ObjectAttributes();
            ObjectAttributes attMesu = new ObjectAttributes();
            ObjectAttributes attSection = new ObjectAttributes();

            // Red marks Osu previews, cyan marks Mesu previews, and lime marks the second
            // alternative section shown during section selection.
            attOsu.ObjectColor = System.Drawing.Color.Red;
            attMesu.ObjectColor = System.Drawing.Color.Cyan;
            attSection.ObjectColor = System.Drawing.Color.Lime;

            // Without ColorFromObject the colours set above would not be used for display, and the
            // two previews and the section candidates could not be told apart on screen.
            attOsu.ColorSource = ObjectColorSource.ColorFromObject;
            attMesu.ColorSource = ObjectColorSource.ColorFromObject;
            attSection.ColorSource = ObjectColorSource.ColorFromObject;

            ObjRef[] refbrep = GetBreps(TalvidorToolsPlugin.GetLocalizedString("AigakiSelectBrepsPrompt"), doc);
            // GetBreps returns null when the selection is cancelled or fails, so no further prompt
            // is shown.
            if (refbrep == null)
            {
                return Result.Cancel;
            }

            offsetValue = GetNumberInput(TalvidorToolsPlugin.GetLocalizedString("AigakiOffsetValuePrompt"), offsetValue);
            // The number prompt rejects values that are not greater than zero, so a negative value
            // here can only be the -1 that GetNumberInput returns when the prompt is cancelled.
            if (offsetValue < 0)
            {
                RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("AigakiOffsetValueError"));
                return Result.Cancel;
            }
            bool autoCreate = false;
            using (GetString str = new GetString())
            {
                // Pressing Enter accepts the default "No", which leaves autoCreate false.
                str.SetDefaultString("No");
                str.SetCommandPromptDefault("No ");
                str.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AigakiAutoCreatePrompt"));
                if (str.Get() != GetResult.String)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }
                // Only these four spellings switch to automatic mode; "YES", "yEs", or any other
                // text is treated as No.
                if (str.StringResult() == "Yes" || str.StringResult() == "Y" || str.StringResult() == "yes" || str.StringResult() == "y")
                {
                    autoCreate = true;
                }
            }

            // Pair indices returned by RunFindPairs index into refbrep and workingBreps, which
            // share the selection order.
            var aigaki = new Joint.Aigaki(refbrep, offsetValue, doc);

            // Fills aigaki.pairs with two-element index lists; element 0 is used as the Osu brep
            // and element 1 as the Mesu brep in both paths below.
            aigaki.RunFindPairs();

            // With no pairs nothing has been hidden or changed yet, so cancelling needs no
            // cleanup.
            if (aigaki.pairs.Count == 0)
            {
                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("AigakiNoIntersectionError"), "Error");
                return Result.Cancel;
            }
            else
            {
                // workingBreps holds the current shape of each selected brep. When a brep appears
                // in several pairs, the cut made for an earlier pair is the input to the later
                // one.
                var workingBreps = new List<Brep>();
                for (int i = 0; i < refbrep.Length; i++)
                {
                    workingBreps.Add(refbrep[i].Brep());
                }

                //自動で作成するか判定
                if (autoCreate)
                {
                    // Automatic path: no previews, prompts or display mode change; each pair is
                    // processed in the order RunFindPairs produced.
                    foreach (List<int> pair in aigaki.pairs)
                    {


                        Brep brepOsu = workingBreps[pair[0]];
                        Brep brepMesu = workingBreps[pair[1]];
                        RhinoApp.WriteLine("Creating all Aigaki");
                        // The final argument is a fixed tolerance passed to AutoAigaki, separate
                        // from aigaki.tolerance used for the boolean intersection.
                        var autoAigaki = new AutoAigaki(doc, brepOsu, brepMesu, null, offsetValue, 0.0001);

                        // When AutoAigaki reports an error, the pair is skipped and its working
                        // breps stay as they were.
                        if (!autoAigaki.HasError())
                        {
                            Brep rebuiltOsu = autoAigaki.GetRebuiltOsu();
                            Brep rebuiltMesu = autoAigaki.GetRebuiltMesu();

                            //接合部品を作成
                            Brep[] intersections = Brep.CreateBooleanIntersection(rebuiltOsu, rebuiltMesu, aigaki.tolerance);
                            // The intersection is taken between the rebuilt breps, not the working
                            // breps, and a null result skips the pair without replacing anything.
                            if (intersections != null)
                            {
                                RhinoApp.WriteLine("IntersectParts: " + intersections.Length);
                                foreach (Brep brepintersect in intersections)
                                {
                                    autoAigaki.intersectPart = brepintersect; // 接合部品として使用するbrepを設定
                                    bool isPartial = false;
                                    if (brepintersect != null)
                                    {
                                        // A piece with fewer than six faces is treated as partial.
                                        // For example, a five-faced piece takes the partial
                                        // branch, while a six-faced box-like piece takes the
                                        // normal branch unless it is a penetration.
                                        if (brepintersect.Faces.Count < 6)
                                        {
                                            isPartial = true;
                                        }
                                        RhinoApp.WriteLine("Creating all Aigaki 2");
                                        // The penetration test also sets
                                        // aigaki.autoAigakiCannotProceed, so it must run before that
                                        // flag is read on the next line.
                                        bool isPenetration = aigaki.IsPenetrationPair(brepintersect, brepOsu, brepMesu, out Box boundingbox, out List<Vector3d> interUnitVectors);

                                        if (aigaki.autoAigakiCannotProceed)
                                        {
                                            RhinoApp.WriteLine("Cannot Proceed");
                                        }
                                        else
                                        {
                                            if (isPenetration)
                                            {
                                                //吸み込み継ぎの処理を実行
                                                RhinoApp.WriteLine("Run penetration");
                                                autoAigaki.RunPenetration();
                                            }
                                            else if (isPartial)
                                            {
                                                //部分あいかきの処理を実行
                                                RhinoApp.WriteLine("Run Partial Aigaki");
                                                autoAigaki.RunPartialAigaki();
                                            }
                                            else
                                            {
                                                //通常のあいかきの処理を実行
                                                RhinoApp.WriteLine("Run Normal");
                                                autoAigaki.RunAigaki();
                                            }

                                            
                                            // Results go into workingBreps at the pair's indices,
                                            // so later pairs sharing either brep start from this
                                            // result.
                                            workingBreps[pair[0]]=autoAigaki.ResultBrepOsu;
                                            workingBreps[pair[1]]=autoAigaki.ResultBrepMesu;
                                                                                            
                                            // With several pieces, AutoAigaki is pointed at its
                                            // own results, so the next piece works on the already
                                            // processed breps instead of the rebuilt inputs.
                                            if (intersections.Length > 1)
                                            {
                                                autoAigaki.SetOsuBrep(autoAigaki.ResultBrepOsu);
                                                autoAigaki.SetMesuBrep(autoAigaki.ResultBrepMesu);
                                            }
                                        }
                                    }
                                }
                                // Runs once per pair that had intersections and writes every
                                // working brep back. Objects untouched so far are replaced by
                                // their unchanged geometry.
                                for (int i = 0; i < refbrep.Length; i++)
                                {
                                    doc.Objects.Replace(refbrep[i].ObjectId, workingBreps[i]);
                                }
                            }
                        }
                    }

                    // Returns before the wireframe switch below, so the automatic path never
                    // changes the display mode.
                    doc.Views.Redraw();
                    return Result.Success;
                }



                //一旦、ワイヤーフレームモードに変更して、hide時にあいかき箇所が見えるようにする
                
                RhinoView view = null;
                // Holds the mode in use before the switch, so every later exit, including
                // cancellations, can put it back.
                DisplayModeDescription displayModeToRestore = null;

                if (doc != null)
                {
                    //照合して、wireframeでなければ、切り替える。戻すときの用意もしておく
                    var DescriptionDisplayModeWireframe = DisplayModeDescription.FindByName("Wireframe");
                    view = doc.Views.ActiveView;
                    displayModeToRestore = view.ActiveViewport.DisplayMode;
                    // The switch is skipped when the viewport is already in wireframe, and the
                    // mode is still restored afterwards.
                    if (view.ActiveViewport.DisplayMode.Id != DescriptionDisplayModeWireframe.Id)
                    {
                        view.ActiveViewport.DisplayMode = DescriptionDisplayModeWireframe;
                    }

                    view.Redraw();
                }


                
                // Interactive path: each intersection piece of each pair is previewed and
                // confirmed in turn before any document object is replaced.
                foreach (List<int> pair in aigaki.pairs)
                {


                    // The ObjRefs are used only to hide and show the original objects; the
                    // geometry comes from workingBreps.
                    ObjRef osu = refbrep[pair[0]];
                    ObjRef mesu = refbrep[pair[1]];
                    Brep brepOsu = workingBreps[pair[0]];
                    Brep brepMesu = workingBreps[pair[1]];

                    // If no piece passes RunDirection, these initial values write the working
                    // breps back unchanged below.
                    Brep cutOsu = brepOsu;
                    Brep cutMesu = brepMesu;

                    // Recomputed from the working breps, so a brep already cut for an earlier pair
                    // is intersected in its cut state.
                    Brep[] intersections = Brep.CreateBooleanIntersection(brepOsu, brepMesu, aigaki.tolerance);
                    if (intersections == null)
                    {
                        // A pair whose breps no longer intersect is left unchanged.
                        continue;
                    }

                    foreach (Brep brepintersect in intersections)
                    {
                        if (brepintersect != null)
                        {
                            bool changeSection = false;
                            bool reverseDirectionFlag = false;

                            // RunDirection supplies the bounding box and direction vectors used by
                            // the later calls; when it returns false, the piece is skipped.
                            if (aigaki.RunDirection(brepintersect, brepOsu, brepMesu, out Box boundingbox, out List<Vector3d> interUnitVectors))
                            {

                                // Produces the default section and a list of alternatives; the
                                // list length decides whether the change-direction prompt appears.
                                aigaki.MakeDialogObjects(brepintersect, boundingbox, interUnitVectors, out Brep section, out List<Brep> otherSections);
                                // The first preview uses the default section; the flip step
                                // reuses whichever section the user finally chose.
                                bool isPartial;
                                aigaki.Run(brepOsu, brepMesu, brepintersect, boundingbox, section, reverseDirectionFlag, interUnitVectors, offsetValue, out cutOsu, out cutMesu, out isPartial);

                                // Hiding the originals leaves only the coloured previews of the
                                // cut result visible.
                                doc.Objects.Hide(osu.ObjectId, true);
                                doc.Objects.Hide(mesu.ObjectId, true);

                                var previewOsuId = doc.Objects.AddBrep(cutOsu, attOsu);
                                var previewMesuId = doc.Objects.AddBrep(cutMesu, attMesu);
                                doc.Views.Redraw();
                                // The change prompt is offered only when at least one alternative
                                // section exists.
                                if (otherSections.Count > 0)
                                {
                                    using (GetString str = new GetString())
                                    {
                                        str.SetDefaultString("No");
                                        str.SetCommandPromptDefault("No ");
                                        str.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AigakiChangeDirectionPrompt"));
                                        // A cancel here returns before the final replace loop. No
                                        // selected object is modified, including pairs already
                                        // confirmed earlier in this run.
                                        if (str.Get() != GetResult.String)
                                        {
                                            RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                                            doc.Objects.Delete(previewOsuId, true);
                                            doc.Objects.Delete(previewMesuId, true);
                                            doc.Objects.Show(osu.ObjectId, true);
                                            doc.Objects.Show(mesu.ObjectId, true);
                                            if (view != null) { view.ActiveViewport.DisplayMode = displayModeToRestore; }
                                            doc.Views.Redraw();
                                            return Result.Cancel;
                                        }
                                        // Same four accepted spellings as the auto-create prompt;
                                        // anything else keeps the default section.
                                        if (str.StringResult() == "Yes" || str.StringResult() == "Y" || str.StringResult() == "yes" || str.StringResult() == "y")
                                        {
                                            changeSection = true;
                                        }
                                    }
                                }

                                //あいかきの線を変更する必要があるとき
                                if (changeSection)
                                {

                                    // The previews are removed and the originals shown again, so
                                    // the candidate sections are not hidden behind the previews.
                                    doc.Objects.Delete(previewOsuId, true);
                                    doc.Objects.Delete(previewMesuId, true);
                                    doc.Objects.Show(osu.ObjectId, true);
                                    doc.Objects.Show(mesu.ObjectId, true);
                                    doc.Views.Redraw();



                                    // Candidates are coloured red (default), cyan (first
                                    // alternative) and lime (second alternative). A third or later
                                    // alternative is never shown.
                                    var defaultSectionId = doc.Objects.AddBrep(section, attOsu);
                                    ObjRef sectionRef = new ObjRef(defaultSectionId);
                                    var firstOtherSectionId = new Guid();
                                    var secondOtherSectionId = new Guid();
                                    // Each alternative is added only when the list holds it, and
                                    // the deletes below use the same count checks, so only objects
                                    // that were added get deleted.
                                    if (otherSections.Count > 0)
                                    {
                                        firstOtherSectionId = doc.Objects.AddBrep(otherSections[0], attMesu);
                                    }
                                    if (otherSections.Count > 1)
                                    {
                                        secondOtherSectionId = doc.Objects.AddBrep(otherSections[1], attSection);
                                    }
                                    doc.Views.Redraw();


                                    // Accepts only surface objects, ignores anything selected
                                    // beforehand, and allows one or two picks, so a two-object
                                    // pick can be reported as an error instead of being rejected
                                    // silently.
                                    using (GetObject go = new GetObject())
                                    {
                                        go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AigakiSelectSectionPrompt"));
                                        go.GeometryFilter = ObjectType.Surface;
                                        go.EnablePreSelect(false, true);
                                        go.EnablePostSelect(true);
                                        go.AlreadySelectedObjectSelect = false;
                                        go.AcceptEnterWhenDone(true);
                                        go.EnablePressEnterWhenDonePrompt(true);
                                        go.AcceptUndo(true);
                                        go.EnableUnselectObjectsOnExit(true);


                                        // The counter only advances on a failed or multi-object
                                        // pick; picking a wrong object leaves it unchanged, so the
                                        // loop repeats until a valid pick or three failed
                                        // attempts. After three failures sectionRef stays at the
                                        // default section.
                                        for (int i = 0; i < 3;)
                                        {
                                            //ゲットして、エラーがあれば初期値でやり直し
                                            go.GetMultiple(1, 2);
                                            // A cancelled or failed pick uses up one of the three
                                            // attempts.
                                            if (go.CommandResult() != Result.Success)
                                            {
                                                i += 1;
                                                doc.Objects.UnselectAll();

                                            }
                                            else if (go.Objects().Length > 1)
                                            {
                                                // Two picked objects are rejected, and the attempt
                                                // counts toward the limit.
                                                Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("AigakiSelectSectionError"), "Error");
                                                i += 1;
                                                doc.Objects.UnselectAll();

                                            }
                                            else
                                            {
                                                doc.Objects.UnselectAll();
                                                doc.Views.Redraw();
                                                // The selection is cleared before the check, so the
                                                // next pass starts with nothing selected.
                                                ObjRef picked = go.Object(0);
                                                // Only the temporary candidate objects count as a
                                                // valid choice.
                                                if (picked.ObjectId == defaultSectionId || picked.ObjectId == firstOtherSectionId || picked.ObjectId == secondOtherSectionId)
                                                {
                                                    //続行を選んだとき
                                                    sectionRef = picked;
                                                    break;
                                                }
                                                else
                                                {
                                                    // Picking any other surface shows an error but does
                                                    // not use up an attempt, so the loop asks again.
                                                    Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("AigakiSelectSectionObjectError"), "Error");
                                                }
                                            }
                                        }
                                        // The temporary candidates are removed whatever the
                                        // outcome of the loop.
                                        doc.Objects.Delete(defaultSectionId, true);
                                        if (otherSections.Count > 0)
                                        {
                                            doc.Objects.Delete(firstOtherSectionId, true);
                                        }
                                        if (otherSections.Count > 1)
                                        {
                                            doc.Objects.Delete(secondOtherSectionId, true);
                                        }
                                        doc.Views.Redraw();
                                    }

                                    // The section passed to later Run calls is now the chosen
                                    // candidate, or the default after three failed attempts.
                                    section = sectionRef.Geometry() as Brep;


                                    // Reruns with the chosen section; reverseDirectionFlag is
                                    // still false here, and isPartial is refreshed for the flip
                                    // prompt below.
                                    aigaki.Run(brepOsu, brepMesu, brepintersect, boundingbox, section, reverseDirectionFlag, interUnitVectors, offsetValue, out cutOsu, out cutMesu, out isPartial);
                                    doc.Objects.Hide(osu.ObjectId, true);
                                    doc.Objects.Hide(mesu.ObjectId, true);

                                    previewOsuId = doc.Objects.AddBrep(cutOsu, attOsu);
                                    previewMesuId = doc.Objects.AddBrep(cutMesu, attMesu);

                                    doc.Views.Redraw();
                                }

                                // The flip prompt appears only when the latest Run reports a
                                // partial result.
                                if (isPartial)
                                {
                                    using (GetString str = new GetString())
                                    {
                                        str.SetDefaultString("No");
                                        str.SetCommandPromptDefault("No ");
                                        str.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("AigakiFlipDirectionPrompt"));
                                        // Cancelling here discards the previews and restores the
                                        // display mode, and, as with the earlier prompt, no
                                        // selected object is replaced.
                                        if (str.Get() != GetResult.String)
                                        {
                                            RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                                            doc.Objects.Delete(previewOsuId, true);
                                            doc.Objects.Delete(previewMesuId, true);
                                            doc.Objects.Show(osu.ObjectId, true);
                                            doc.Objects.Show(mesu.ObjectId, true);
                                            if (view != null) { view.ActiveViewport.DisplayMode = displayModeToRestore; }
                                            doc.Views.Redraw();
                                            return Result.Cancel;
                                        }
                                        if (str.StringResult() == "Yes" || str.StringResult() == "Y" || str.StringResult() == "yes" || str.StringResult() == "y")
                                        {
                                            reverseDirectionFlag = true;
                                        }
                                    }

                                    // Answering Yes reruns with the reversed flag and the current
                                    // section. The new result is not previewed before it is
                                    // stored.
                                    if (reverseDirectionFlag)
                                    {
                                        aigaki.Run(brepOsu, brepMesu, brepintersect, boundingbox, section, reverseDirectionFlag, interUnitVectors, offsetValue, out cutOsu, out cutMesu, out isPartial);
                                    }

                                }


                                // Previews are always removed and the originals shown again before
                                // the result is stored, so only the final replace changes the
                                // document.
                                doc.Objects.Delete(previewOsuId, true);
                                doc.Objects.Delete(previewMesuId, true);
                                doc.Objects.Show(osu.ObjectId, true);
                                doc.Objects.Show(mesu.ObjectId, true);

                                //Breps置き換えの準備
                                workingBreps[pair[0]] = cutOsu;
                                // The piece's result becomes the pair's working geometry for any
                                // later pair that uses the same breps.
                                workingBreps[pair[1]] = cutMesu;

                                if (intersections.Length > 1)
                                {
                                    // Reassigning the locals lets the next piece of the same pair
                                    // cut into the already-cut breps; the foreach still iterates
                                    // the intersections computed from the originals.
                                    brepOsu = cutOsu;
                                    brepMesu = cutMesu;
                                }

                            }
                        }

                    }




                }


                // Every selected object is replaced, including ones whose working brep never
                // changed.
                for (int i = 0; i < refbrep.Length; i++)
                {
                    doc.Objects.Replace(refbrep[i].ObjectId, workingBreps[i]);
                }
                // A prompt cancelled mid-loop restores the display mode and shows the originals itself.
                if (view != null) { view.ActiveViewport.DisplayMode = displayModeToRestore; }
                doc.Views.Redraw();
                return Result.Success;

            }
        }

        /// <summary>
        /// Returns the picked objects in selection order, which fixes the indices used by
        /// Joint.Aigaki pairs and workingBreps.
        /// </summary>
        ObjRef[] GetBreps(string prompt, RhinoDoc doc)
        {
            using GetObject breps = new GetObject();
            breps.SetCommandPrompt(prompt);
            breps.GeometryFilter = ObjectType.PolysrfFilter;
            // At least two objects are required; 0 as the maximum places no upper limit on the
            // count.
            breps.GetMultiple(2, 0);


            if (breps.CommandResult() != Result.Success)
            {
                return null;
            }
            // The picked objects are deselected so later hide, show and preview steps start with
            // an empty selection.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return breps.Objects();
        }

        /// <summary>
        /// Returns the entered number, the default when Enter is pressed, or -1 when the prompt
        /// does not succeed.
        /// </summary>
        double GetNumberInput(string prompt, double val)
        {
            using GetNumber inputval = new GetNumber();
            inputval.SetCommandPrompt(prompt);
            // With true as the second argument, the number must be strictly greater than zero, so
            // zero is refused at the prompt.
            inputval.SetLowerLimit(0, true);
            inputval.SetDefaultNumber(val);
            inputval.Get();

            if (inputval.CommandResult() != Result.Success)
            {
                // -1 cannot be a valid input because of the lower limit, so callers treat a
                // negative result as a cancel.
                return -1;
            }

            return inputval.Number();
        }

        Boolean GetBooleanInput(string prompt, double val)
        {
            using GetOption go = new GetOption();
            go.SetCommandPrompt(prompt);

            var yes = go.AddOption("Yes");
            var no = go.AddOption("No");


            if (go.Get() == GetResult.Option)
            {
                if (go.OptionIndex() == yes)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
