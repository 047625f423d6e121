/*
 * Picks two polysurfaces in turn, the osu part and then the mesu part, asks for an offset
 * distance, and runs AlvoZo.Joint.Arare on them through an ArarePayload. When Run returns a pair
 * of Breps, they replace the two picked objects in place. When it returns null, the originals stay
 * unchanged and a failure message is printed.
 */
using System;
using System.Reflection;
using AlvoZo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using AlvoZo.Joint;
using AlvoZo.Classes.Hozo;


namespace AlvoZo
{
    /// <summary>
    /// emJointArareコマンド。野縁と廻縁を雛段に噛み合わるための干渉凹凸を追加する。
    /// </summary>
    public class ArareCommand : Command
    {
        private static ArareCommand _instance;

        /// <summary>
        /// The default offered at the offset prompt. A successful entry is stored back, so later
        /// runs on this instance start from the last offset.
        /// </summary>
        private double offsetValue = 0.1;

        public ArareCommand()
        {
            _instance = this;
        }

        public static ArareCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab" ? "emLabJointArare" : "emJointArare"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Get the object pairs
            var osuPart = GetBrep(TalvidorToolsPlugin.GetLocalizedString("ArareSelectOsuPrompt"), doc);
            if (osuPart == null)
            {
                return Result.Cancel;
            }
            var mesuPart = GetBrep(TalvidorToolsPlugin.GetLocalizedString("ArareSelectMesuPrompt"), doc);
            if (mesuPart == null)
            {
                return Result.Cancel;
            }

            // Get the offset distance value
            var offsetInput = GetNumberInput(TalvidorToolsPlugin.GetLocalizedString("ArareOffsetValuePrompt"), offsetValue);
            // A negative value is the cancel sentinel returned by GetNumberInput; it is not kept.
            if (offsetInput < 0)
            {
                return Result.Cancel;
            }
            offsetValue = offsetInput;

            // Choose the end of the mesu side, and setting the edge to id
            var meEdgeId = 0;

            // The edge id is fixed at 0, and the model's absolute tolerance travels with the
            // payload.
            var payload = new Classes.Hozo.ArarePayload(osuPart.Brep(), mesuPart.Brep(), offsetValue, meEdgeId, doc.ModelAbsoluteTolerance);

            var arare = new AlvoZo.Joint.Arare(payload);
            var fingerredBreps = arare.Run();

            ApplyArare(doc, osuPart, mesuPart, fingerredBreps);

            return Result.Success;
        }

        /// <summary>
        /// Returns one picked polysurface, or null on an unsuccessful pick. The selection is
        /// cleared right after picking, so the first part's highlight is gone before the second
        /// prompt.
        /// </summary>
        private ObjRef GetBrep(string prompt, RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = Rhino.DocObjects.ObjectType.PolysrfFilter;
            go.Get();

            if (go.CommandResult() != Result.Success)
            {
                return null;
            }

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            return go.Object(0);
        }

        /// <summary>
        /// Only values strictly above 0 are accepted, with no upper bound. This makes -1 an
        /// unambiguous cancel signal.
        /// </summary>
        private double GetNumberInput(string prompt, double val)
        {
            var gn = new GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetLowerLimit(0, true);
            gn.SetDefaultNumber(val);

            gn.Get();

            if (gn.CommandResult() != Result.Success) { return -1; }

            return gn.Number();
        }

        private void ApplyArare(RhinoDoc doc, ObjRef osuPartRef, ObjRef mesuPartRef, Tuple<Brep, Brep> generatedBreps)
        {

            if (generatedBreps != null)
            {
                // Item1 goes to the osu part and Item2 to the mesu part, matching the order the
                // Breps were placed in the payload.
                doc.Objects.Replace(osuPartRef, generatedBreps.Item1);
                doc.Objects.Replace(mesuPartRef, generatedBreps.Item2);
            }
            else
            {
                RhinoApp.WriteLine("Failed to apply fingers.");
            }

            doc.Views.Redraw();
        }
    }
}
