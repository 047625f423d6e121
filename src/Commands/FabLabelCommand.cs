/*
 * Lets the user pick Breps and drops a text dot at each one's face center showing its zero-based
 * position in the selection, so parts can be numbered in the model.
 */
using System;
using System.Reflection;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.FileIO;

using Rhino.Input;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Display;

namespace AlvoZo.Commands
{
    public class FabLabelCommand : Command
    {
        /// <summary>
        /// Set by the constructor, so Instance stays null until Rhino creates the command.
        /// </summary>
        private static FabLabelCommand _instance;

        public FabLabelCommand()
        {
            _instance = this;

        }

        ///<summary>The only instance of the FabLabelCommand command.</summary>
        public static FabLabelCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get {
                // 親同一アセンブリ内のEmarfDesignTools_LabおよびEmarfDesignToolsProを判定
                string pluginTitle = Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title;
                // The command name depends on the assembly title: only the exact title
                // TalvidorDesignToolsLab yields emLabLabel, and any other title yields emLabel.
                if (pluginTitle == "TalvidorDesignToolsLab")
                {
                    return "emLabLabel";
                }
                else
                {
                    return "emLabel";
                }
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("LabelSelectObjectsPrompt"));

                go.GeometryFilter = ObjectType.Brep;
                GetResult res = go.GetMultiple(0, 0);

                // Any result other than Object, including escape, counts as a cancel and nothing
                // is added.
                if (res != GetResult.Object)
                {
                    RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("CommandCanceled"));
                    return Result.Cancel;
                }

                ObjRef[] selectedObjs = go.Objects();

                for (int i = 0; i < selectedObjs.Length; i++)
                {
                    Brep targetBrep = selectedObjs[i].Brep();
                    Point3d faceCenter = TalvidorDesignToolsUtility.GetFaceCenter(targetBrep);

                    // The dot text is the loop index, so the first picked Brep gets 0, the second
                    // 1, and so on.
                    doc.Objects.AddTextDot(new TextDot($"{i}", faceCenter));
                }

                doc.Views.Redraw();
            }
            return Result.Success;
        }


    }
}
