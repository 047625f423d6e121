/*
 * Collects Brep and Mesh objects that the user selects, sorts them into two lists by type, and
 * passes both lists with fixed bounds and a resolution to TalvidorDesignTools3D, whose Run does
 * the rest. RunCommand drives the whole flow in order: selection, sorting, an optional resolution
 * prompt and bottom-height check, then building and running the tool. A failed selection, a prompt
 * that is not completed or a failed check each ends the command before the tool is built. The
 * registered command name depends on the assembly title.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace AlvoZo.Commands
{
  [CommandStyle(Rhino.Commands.Style.ScriptRunner)]

  public class TalvidorDesignTools3DSrfCommand : Command
  {
    /// <summary>
    /// Holds the most recently constructed instance; the constructor overwrites it and Instance
    /// returns it.
    /// </summary>
    static TalvidorDesignTools3DSrfCommand _instance;
    public TalvidorDesignTools3DSrfCommand()
    {
      _instance = this;
    }
    /// <summary>The only instance of the TalvidorDesignTools3DSrfCommand command.</summary>
    public static TalvidorDesignTools3DSrfCommand Instance => _instance;

    public override string EnglishName
    {

      get
      {
        // The assembly title decides the registered name: "TalvidorDesignToolsLab" gives
        // emLabCAM3DSrf, and any other title gives emCAM3DSrf.
        var attribute = typeof(TalvidorDesignTools3DSrfCommand).Assembly.GetCustomAttribute<AssemblyTitleAttribute>();
        return attribute.Title == "TalvidorDesignToolsLab" ? "emLabCAM3DSrf" : "emCAM3DSrf";
      }

    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var objrefs = new ObjRef[0];
      RhinoApp.WriteLine("{0} はアウトラインをEmarf CAMにデータを送ります。", EnglishName);

      using (GetObject go = new GetObject())
      {
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh;
        go.SetCommandPrompt(TalvidorToolsPlugin.GetLocalizedString("Cmd3DSrfSelectPrompt"));
        // GetMultiple(1, 0) needs at least one object and sets no upper count; any other result,
        // such as a cancel, returns the getter's own command result without running the tool.
        if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object)
        {
          RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("Cmd3DSrfNoObjectSelectedError"));
          return go.CommandResult();
        }

        objrefs = go.Objects();

      }
      RhinoApp.WriteLine(string.Format(TalvidorToolsPlugin.GetLocalizedString("Cmd3DSrfObjectCountMessage"), objrefs.Length));


      // 選択したオブジェクトをいい感じに分類
      var meshList = new List<Mesh>();
      var brepList = new List<Brep>();
      foreach (var r in objrefs)
      {
        // Mesh is tested first, so a reference that yields a mesh never reaches the Brep list; a
        // reference that yields neither is left out of both lists.
        if (r.Mesh() != null)
        {
          meshList.Add(r.Mesh());
        }
        else if (r.Brep() != null)
        {
          brepList.Add(r.Brep());
        }
      }


      // The sheet size is fixed and is never asked of the user.
      int xBound = 1820;
      int yBound = 910;
      double stlResolution = 1.0;
      // A selection of meshes only skips the resolution prompt and the bottom-height check and
      // keeps stlResolution at 1.0.
      if (brepList.Count > 0)
      {
        stlResolution = GetNumberInput($"{TalvidorToolsPlugin.GetLocalizedString("Cmd3DSrfResolutionPrompt")}", 100.0, 1.0);
        // GetNumberInput accepts only values above 0 and up to 100, so a result of 0 or less here
        // can only be its -1 for a prompt that did not succeed.
        if (stlResolution <= 0)
        {
          RhinoApp.WriteLine(TalvidorToolsPlugin.GetLocalizedString("Cmd3DSrfResolutionValueError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
          return Rhino.Commands.Result.Cancel;
        }

        // Only Breps are checked, with a tolerance of 0.01; a failure shows a modal message and
        // cancels before the tool is created.
        if (!TalvidorDesignToolsUtility.ValidateBrepsBottomHeight(brepList, 0.01))
        {
          // エラーメッセージを最前面に表示
          Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendCmdPartFloatingError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
          return Rhino.Commands.Result.Cancel;
        }

      }




      var tool = new AlvoZo.TalvidorDesignTools3D(doc, brepList, meshList, xBound, yBound, stlResolution);
      tool.Run();

      return Result.Success;
    }

    /// <summary>
    /// Asks for a number strictly greater than 0 and at most max, offering val as the default, and
    /// returns -1 when the prompt does not end in success; for example, (100.0, 1.0) accepts 0.5 or
    /// 100 but not 0.
    /// </summary>
    private double GetNumberInput(string prompt, double max, double val)
    {
      var getInput = new GetNumber();
      getInput.SetCommandPrompt(prompt);
      getInput.SetLowerLimit(0, true);
      getInput.SetUpperLimit(max, false);
      getInput.SetDefaultNumber(val);

      getInput.Get();
      if (getInput.CommandResult() != Rhino.Commands.Result.Success)
      {
        return -1;
      }
      return getInput.Number();
    }

    /// <summary>
    /// Works like GetNumberInput but for whole numbers, so it accepts 1 through max and returns -1
    /// when the prompt does not succeed.
    /// </summary>
    private int GetIntegerInput(string prompt, int max, int val)
    {
      var getInput = new GetInteger();
      getInput.SetCommandPrompt(prompt);
      getInput.SetLowerLimit(0, true);
      getInput.SetUpperLimit(max, false);
      getInput.SetDefaultNumber(val);

      getInput.Get();
      if (getInput.CommandResult() != Rhino.Commands.Result.Success)
      {
        return -1;
      }
      return getInput.Number();
    }
  }
}
