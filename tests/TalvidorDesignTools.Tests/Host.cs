using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoZo.Tests
{
  /// <summary>Runs the host with a model and typed lines, as a user would, and returns what it prints.</summary>
  static class Host
  {
    static readonly string Dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);

    public static string Run(string model, params string[] lines) => RunIn(NewHome(), model, lines);

    public static string NewHome()
    {
      string home = Path.Combine(Path.GetTempPath(), "hosttest-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(home);
      return home;
    }

    public static string RunIn(string home, string model, params string[] lines)
    {
      string modelPath = null;
      if (model != null)
      {
        modelPath = Path.Combine(home, "model.json");
        File.WriteAllText(modelPath, model);
      }
      var psi = new ProcessStartInfo("mono", "RhinoHost.exe" + (modelPath != null ? $" \"{modelPath}\"" : ""))
      {
        WorkingDirectory = Dir,
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
      };
      psi.EnvironmentVariables["HOME"] = home;
      psi.EnvironmentVariables["RHINOHOST_PLUGIN"] = Path.Combine(Dir, "TalvidorDesignTools.dll");
      using (var p = Process.Start(psi))
      {
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
        foreach (var line in lines) input.WriteLine(line);
        input.Close();
        if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("host did not finish"); }
        return stdout.Result + stderr.Result;
      }
    }
  }
}
