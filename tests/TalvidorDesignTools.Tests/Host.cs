using System;
using System.Collections.Generic;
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
    public static string Run(string model, params string[] lines) => RunIn(NewHome(), model, lines);

    public static string NewHome()
    {
      string home = Path.Combine(Path.GetTempPath(), "hosttest-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(home);
      return home;
    }

    public static string RunIn(string home, string model, params string[] lines)
    {
      using (var host = new RunningHost(home, model))
      {
        foreach (var line in lines) host.Send(line);
        return host.Finish();
      }
    }
  }

  /// <summary>A running host: lines go in one by one, and the output can be awaited while it runs.</summary>
  sealed class RunningHost : IDisposable
  {
    static readonly string Dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
    readonly Process p;
    readonly StringBuilder output = new StringBuilder();
    readonly StreamWriter input;

    public RunningHost(string home, string model)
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
      p = Process.Start(psi);
      p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
      p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
      p.BeginOutputReadLine();
      p.BeginErrorReadLine();
      input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string line)
    {
      try { input.WriteLine(line); } catch (IOException) { }
    }

    /// <summary>Waits until the output holds the text, and returns the output so far.</summary>
    public string WaitFor(string text, int seconds = 60)
    {
      var until = DateTime.Now.AddSeconds(seconds);
      while (!Output.Contains(text))
      {
        if (DateTime.Now > until || p.HasExited) throw new TimeoutException($"'{text}' not printed:\n{Output}");
        System.Threading.Thread.Sleep(50);
      }
      return Output;
    }

    /// <summary>Every JSON the plug-in serves to the CAM web app on 8002..8010 that passes the filter (other hosts may hold some ports).</summary>
    public static List<string> Served(Func<string, bool> mine)
    {
      var found = new List<string>();
      for (int port = 8002; port <= 8010; port++)
      {
        try
        {
          using (var web = new System.Net.WebClient { Encoding = Encoding.UTF8 })
          {
            string body = web.DownloadString($"http://localhost:{port}/");
            if (mine(body)) found.Add(body);
          }
        }
        catch (System.Net.WebException) { }
      }
      return found;
    }

    /// <summary>
    /// A send serves on 8002 and, under Mono, does not move on to the next port when another process
    /// holds it, so a run that sends first waits until an earlier server there has timed out (30 s).
    /// </summary>
    public static void WaitForFreeCamPort()
    {
      var until = DateTime.Now.AddSeconds(45);
      while (true)
      {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 8002);
        try { probe.Start(); probe.Stop(); return; }
        catch (System.Net.Sockets.SocketException) { if (DateTime.Now > until) return; System.Threading.Thread.Sleep(500); }
      }
    }

    public string Finish()
    {
      try { input.Close(); } catch (IOException) { }
      if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("host did not finish"); }
      p.WaitForExit();
      return Output;
    }

    public void Dispose()
    {
      if (!p.HasExited) { try { p.Kill(); } catch (InvalidOperationException) { } }
      p.Dispose();
    }
  }

  /// <summary>A stand-in server from stubs/ on a free local port, reached through an environment variable while it runs.</summary>
  sealed class StandInServer : IDisposable
  {
    readonly Process server;
    readonly string variable, previous;

    public StandInServer(string name, string variable, string baseUrlFormat, string arguments = "")
    {
      this.variable = variable;
      previous = Environment.GetEnvironmentVariable(variable);
      string testDir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
      string config = new DirectoryInfo(testDir).Parent.Name;
      string exe = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "..", "stubs", name, "bin", config, "net48", name + ".exe"));
      var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      probe.Start();
      int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();

      var ready = new System.Threading.ManualResetEventSlim();
      server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --port {port} {arguments}")
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      });
      server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("listening on")) ready.Set(); };
      server.ErrorDataReceived += (s, e) => { };
      server.BeginOutputReadLine();
      server.BeginErrorReadLine();
      if (!ready.Wait(30000)) { Dispose(); throw new TimeoutException(name + " did not start: " + exe); }
      Environment.SetEnvironmentVariable(variable, string.Format(baseUrlFormat, port));
    }

    public void Dispose()
    {
      Environment.SetEnvironmentVariable(variable, previous);
      try { if (!server.HasExited) server.Kill(); } catch (InvalidOperationException) { }
      server.Dispose();
    }
  }
}
