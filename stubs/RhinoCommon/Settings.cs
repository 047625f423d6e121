// Stand-in for the host's API (RhinoCommon): persistent plug-in settings (a JSON file per plug-in under ~/.rhinohost) and application settings.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rhino
{
  // Every Set writes the whole file, so values last between starts.
  public class PersistentSettings
  {
    readonly string _path;
    readonly Dictionary<string, JToken> _values = new Dictionary<string, JToken>();

    PersistentSettings(string path)
    {
      _path = path;
      try { if (File.Exists(path)) _values = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path)) ?? _values; }
      catch (Exception e) { RhinoApp.WriteLine($"Settings file {path} could not be read ({e.Message}); starting empty."); }
    }
    // The home whose .rhinohost folder holds the files: the user's home, unless the host gives another.
    internal static string Home;
    internal static PersistentSettings ForPlugIn(Guid plugInId) =>
      new PersistentSettings(Path.Combine(Home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rhinohost", plugInId + ".json"));

    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
    public void SetBool(string key, bool value) => Set(key, value);
    public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
    public void SetDouble(string key, double value) => Set(key, value);
    public string GetString(string key, string defaultValue) => Get(key, defaultValue);
    public void SetString(string key, string value) => Set(key, value);

    T Get<T>(string key, T defaultValue)
    {
      if (_values.TryGetValue(key, out var token))
        try { return token.ToObject<T>(); } catch (Exception) { }
      return defaultValue;
    }

    void Set(string key, object value)
    {
      _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
      Directory.CreateDirectory(Path.GetDirectoryName(_path));
      File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
    }
  }
}

namespace Rhino.ApplicationSettings
{
  public static partial class AppearanceSettings
  {
    // English.
    public static int LanguageIdentifier => 1033;
  }
}
