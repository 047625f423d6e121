// Stand-in for the host's API (RhinoCommon): UI — message dialogs print to the command line, the save dialog reads its path from it.
using System.IO;

namespace Rhino.UI
{
  public enum ShowMessageResult { None = 0, OK = 1 }

  public static partial class Dialogs
  {
    public static ShowMessageResult ShowMessage(string message, string title)
    {
      RhinoApp.WriteLine($"[{title}] {message}");
      return ShowMessageResult.OK;
    }
    public static void ShowTextDialog(string message, string title) => RhinoApp.WriteLine($"[{title}] {message}");
  }

  public static partial class RhinoEtoApp
  {
    // There is no main window here.
    public static Eto.Forms.Window MainWindow => null;
  }

  // The path is the next input line (relative to InitialDirectory); an empty line or Cancel cancels.
  public class SaveFileDialog
  {
    public string Filter { get; set; }
    public string InitialDirectory { get; set; }
    public string FileName { get; set; }
    public bool ShowSaveDialog()
    {
      string line = HostConsole.Ask($"Save file name ({Filter}): ")?.Trim().Trim('"');
      if (string.IsNullOrEmpty(line) || line.Equals("Cancel", System.StringComparison.OrdinalIgnoreCase)) return false;
      FileName = string.IsNullOrEmpty(InitialDirectory) ? Path.GetFullPath(line) : Path.Combine(InitialDirectory, line);
      return true;
    }
  }
}
