using System;
using System.IO;
using System.Linq;
using AlvoZo.Settings;
using Eto.Forms;
using RhinoHost;
using Xunit;

namespace AlvoZo.Tests
{
  /// <summary>
  /// The host started in the test's own process (RhinoHost.InProcessHost), so the windows a command
  /// opens can be driven through Eto's API. Each host has its own home (settings file) and
  /// collects what the host prints; disposing closes the windows left open.
  /// </summary>
  sealed class InProcess : IDisposable
  {
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();

    public InProcess(string home, string model = null)
    {
      Console.SetOut(output);
      string modelPath = null;
      if (model != null) File.WriteAllText(modelPath = Path.Combine(home, "model.json"), model);
      try { InProcessHost.Start(home, modelPath); }
      catch { Dispose(); throw; }
    }

    public string Output => output.ToString();

    /// <summary>Types the lines on the command line and returns all output so far.</summary>
    public string Run(params string[] lines)
    {
      InProcessHost.Run(lines);
      return Output;
    }

    /// <summary>The open windows of that type.</summary>
    public static T[] Windows<T>() where T : Window => Application.Instance.Windows.OfType<T>().ToArray();

    /// <summary>The first control of that type in the same layout row as the label with that text.</summary>
    public static T Beside<T>(Container window, string label) where T : Control =>
      window.Children.OfType<Label>().First(l => l.Text == label).Parent.Children.OfType<T>().First();

    public static Button Button(Container window, string text) => window.Children.OfType<Button>().First(b => b.Text == text);

    public void Dispose()
    {
      InProcessHost.CloseWindows();
      Console.SetOut(console);
    }
  }

  public class SettingsTests
  {
    const string Key = "Notion API key", Tolerance = "Joint tolerance";

    static T Stored<T>(string home, string name) =>
      Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(home, ".rhinohost"), "*.json").Single()))[name].ToObject<T>();

    static TalvidorSettingsPanel Open(InProcess host)
    {
      host.Run("emSettings");
      return InProcess.Windows<TalvidorSettingsPanel>().Single();
    }

    [Fact]
    public void FieldEditsAreStoredAndShownAtTheNextStart()
    {
      string home = Host.NewHome();
      using (var host = new InProcess(home))
      {
        var window = Open(host);
        InProcess.Beside<TextBox>(window, Key).Text = "secret_123";
        InProcess.Beside<TextBox>(window, Tolerance).Text = "0.5";
        Assert.Contains("emSettings: Success", host.Run("emSettings")); // a second run while open opens nothing
        Assert.Single(InProcess.Windows<TalvidorSettingsPanel>());
        InProcess.Button(window, "OK").PerformClick();
        Assert.Empty(InProcess.Windows<TalvidorSettingsPanel>());
      }
      Assert.Equal(0.5, Stored<double>(home, "HozoToleranceSetting"));
      using (var host = new InProcess(home))
      {
        var window = Open(host);
        Assert.Equal("secret_123", InProcess.Beside<TextBox>(window, Key).Text);
        Assert.Equal("0.5", InProcess.Beside<TextBox>(window, Tolerance).Text);
        // emJointHozo starts its tolerance from the stored joint tolerance.
        Assert.Contains("( Tolerance=0.5 )", host.Run("emJointHozo", "Cancel"));
      }
    }

    [Fact]
    public void UnparsableToleranceRevertsToTheValueShownAtOpening()
    {
      string home = Host.NewHome();
      using (var host = new InProcess(home))
        InProcess.Beside<TextBox>(Open(host), Tolerance).Text = "0.5";
      using (var host = new InProcess(home))
      {
        var field = InProcess.Beside<TextBox>(Open(host), Tolerance);
        field.Text = "0.7";
        Assert.Equal(0.7, Stored<double>(home, "HozoToleranceSetting"));
        field.Text = "abc";
        Assert.Equal("0.5", field.Text);
        Assert.Equal(0.5, Stored<double>(home, "HozoToleranceSetting"));
      }
    }

    [Fact]
    public void DefaultResetsTheToleranceAndKeepsTheKey()
    {
      string home = Host.NewHome();
      using (var host = new InProcess(home))
      {
        var window = Open(host);
        InProcess.Beside<TextBox>(window, Key).Text = "secret_123";
        InProcess.Beside<TextBox>(window, Tolerance).Text = "0.5";
        InProcess.Button(window, "デフォルト").PerformClick();
        Assert.Equal("0.001", InProcess.Beside<TextBox>(window, Tolerance).Text);
        Assert.Equal(0.001, Stored<double>(home, "HozoToleranceSetting"));
        Assert.Equal("secret_123", Stored<string>(home, "NotionAPIKey"));
      }
    }
  }
}
