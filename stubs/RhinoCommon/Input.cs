// Stand-in for the host's API (RhinoCommon): command-line input (Get* prompts and their options), read from the host's line reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
  public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Object = 12, String = 13 }
}

namespace Rhino.Input.Custom
{
  [Flags] public enum GeometryAttributeFilter : uint { EdgeCurve = 2, AcceptAllAttributes = 0xFFFFFFFF }
  /// <summary>
  /// The component index arrives as a plain int, which GetObject passes as -1; RhinoCommon's
  /// delegate takes a ComponentIndex struct instead.
  /// </summary>
  public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, int componentIndex);

  public class OptionDouble
  {
    internal readonly double Lower, Upper;
    public OptionDouble(double initialValue) : this(initialValue, double.NegativeInfinity, double.PositiveInfinity) { }
    public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
    public double CurrentValue { get; internal set; }
  }

  public class OptionInteger
  {
    internal readonly int Lower, Upper;
    public OptionInteger(int initialValue) : this(initialValue, int.MinValue, int.MaxValue) { }
    public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
    public int CurrentValue { get; internal set; }
  }

  // One prompt: it prints "Prompt <default> ( Option Option=value ): " and reads one line. The line is
  // "Cancel" (Escape), empty (Enter), an option name ("Name", or "Name=value" for a number option; a bare
  // number option name asks for its value on the next line), or the answer itself. End of input is Cancel.
  public partial class GetBaseClass : IDisposable
  {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly List<(string Name, OptionDouble Dbl, OptionInteger Int)> _options = new List<(string, OptionDouble, OptionInteger)>();
    string _prompt = "", _promptDefault;
    bool _acceptNothing;
    int _optionIndex = -1;
    GetResult _result;

    public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";
    public void SetCommandPromptDefault(string defaultValue) => _promptDefault = defaultValue;
    public void AcceptNothing(bool enable) => _acceptNothing = enable;
    public int AddOption(string englishName) => AddOpt(englishName, null, null);
    public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => AddOpt(englishName, numberValue, null);
    public int AddOptionInteger(string englishName, ref OptionInteger intValue) => AddOpt(englishName, null, intValue);
    public int OptionIndex() => _optionIndex;
    public Result CommandResult() => _result == GetResult.Cancel ? Result.Cancel : Result.Success;
    /// <summary>
    /// Releases nothing, since nothing native is held here; in RhinoCommon, Dispose frees the
    /// unmanaged getter behind the object.
    /// </summary>
    public void Dispose() { }

    int AddOpt(string name, OptionDouble d, OptionInteger i) { _options.Add((name, d, i)); return _options.Count; }
    internal string Prompt => _prompt;
    internal GetResult Done(GetResult result) { _optionIndex = -1; return _result = result; }

    internal GetResult NothingOrCancel(bool nothingAllowed = false) => nothingAllowed || _acceptNothing ? GetResult.Nothing : GetResult.Cancel;

    // answer returns null when it refuses the line (it says why); the prompt is then asked again.
    internal GetResult Ask(string shownDefault, Func<string, GetResult?> answer, Func<GetResult> enter)
    {
      _optionIndex = -1;
      string shown = _promptDefault ?? shownDefault;
      string opts = _options.Count == 0 ? "" : " ( " + string.Join("  ", _options.Select(o =>
        o.Dbl != null ? $"{o.Name}={o.Dbl.CurrentValue.ToString(Inv)}" : o.Int != null ? $"{o.Name}={o.Int.CurrentValue}" : o.Name)) + " )";
      string prompt = _prompt + (string.IsNullOrEmpty(shown) ? "" : $" <{shown}>") + opts + ": ";
      while (true)
      {
        string line = HostConsole.Ask(prompt)?.Trim();
        if (line == null || line.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return _result = GetResult.Cancel;
        if (line.Length == 0) return _result = enter();
        int eq = line.IndexOf('=');
        string name = (eq >= 0 ? line.Substring(0, eq) : line).Trim();
        int idx = _options.FindIndex(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
        {
          var r = answer(line);
          if (r.HasValue) return _result = r.Value;
          continue;
        }
        var opt = _options[idx];
        if (opt.Dbl != null || opt.Int != null)
        {
          string value = eq >= 0 ? line.Substring(eq + 1).Trim()
            : HostConsole.Ask($"{opt.Name} <{(opt.Dbl != null ? opt.Dbl.CurrentValue.ToString(Inv) : opt.Int.CurrentValue.ToString(Inv))}>: ")?.Trim();
          if (value == null || value.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return _result = GetResult.Cancel;
          if (value.Length > 0 && !SetOption(opt.Dbl, opt.Int, value)) { RhinoApp.WriteLine($"{opt.Name}: {value} is not a valid value."); continue; }
        }
        _optionIndex = idx + 1;
        return _result = GetResult.Option;
      }
    }

    static bool SetOption(OptionDouble d, OptionInteger i, string text)
    {
      if (d != null && double.TryParse(text, NumberStyles.Float, Inv, out double x) && x >= d.Lower && x <= d.Upper) { d.CurrentValue = x; return true; }
      if (i != null && int.TryParse(text, NumberStyles.Integer, Inv, out int n) && n >= i.Lower && n <= i.Upper) { i.CurrentValue = n; return true; }
      return false;
    }

    internal static bool InLimits(double x, double lower, bool lowerStrict, double upper, bool upperStrict)
    {
      bool ok = (lowerStrict ? x > lower : x >= lower) && (upperStrict ? x < upper : x <= upper);
      if (!ok) RhinoApp.WriteLine($"The number must be {(lowerStrict ? ">" : ">=")} {lower.ToString(Inv)} and {(upperStrict ? "<" : "<=")} {upper.ToString(Inv)}.");
      return ok;
    }

    internal static bool TryNumber(string text, out double x)
    {
      if (double.TryParse(text, NumberStyles.Float, Inv, out x)) return true;
      RhinoApp.WriteLine($"{text} is not a number.");
      return false;
    }
  }

  public partial class GetNumber
  {
    double? _default;
    double _number, _lower = double.NegativeInfinity, _upper = double.PositiveInfinity;
    bool _lowerStrict, _upperStrict;
    public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;
    public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { _lower = lowerLimit; _lowerStrict = strictlyGreaterThan; }
    public void SetUpperLimit(double upperLimit, bool strictlyLessThan) { _upper = upperLimit; _upperStrict = strictlyLessThan; }
    public double Number() => _number;
    public GetResult Get() => Ask(_default?.ToString(CultureInfo.InvariantCulture),
      line => TryNumber(line, out double x) && InLimits(x, _lower, _lowerStrict, _upper, _upperStrict) ? Take(x) : (GetResult?)null,
      () => _default.HasValue ? Take(_default.Value) : NothingOrCancel());
    GetResult Take(double x) { _number = x; return GetResult.Number; }
  }

  public partial class GetInteger
  {
    int? _default;
    int _number, _lower = int.MinValue, _upper = int.MaxValue;
    bool _lowerStrict, _upperStrict;
    public void SetDefaultInteger(int defaultValue) => _default = defaultValue;
    public void SetDefaultNumber(int defaultValue) => _default = defaultValue;
    public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) { _lower = lowerLimit; _lowerStrict = strictlyGreaterThan; }
    public void SetUpperLimit(int upperLimit, bool strictlyLessThan) { _upper = upperLimit; _upperStrict = strictlyLessThan; }
    public int Number() => _number;
    public GetResult Get() => Ask(_default?.ToString(CultureInfo.InvariantCulture), line =>
      {
        if (!TryNumber(line, out double x)) return null;
        if (x != Math.Floor(x) || x < int.MinValue || x > int.MaxValue) { RhinoApp.WriteLine($"{line} is not a whole number."); return null; }
        return InLimits(x, _lower, _lowerStrict, _upper, _upperStrict) ? Take((int)x) : (GetResult?)null;
      },
      () => _default.HasValue ? Take(_default.Value) : NothingOrCancel());
    GetResult Take(int n) { _number = n; return GetResult.Number; }
  }

  public partial class GetString
  {
    string _default, _string;
    public void SetDefaultString(string defaultValue) => _default = defaultValue;
    public string StringResult() => _string;
    public GetResult Get() => Ask(_default, line => Take(line), () => _default != null ? Take(_default) : NothingOrCancel());
    GetResult Take(string s) { _string = s; return GetResult.String; }
  }

  public partial class GetOption
  {
    public GetResult Get() => Ask(null, line => { RhinoApp.WriteLine($"Unknown option: {line}"); return null; }, () => NothingOrCancel());
  }

  // A selection line holds object names, ids or `all`, separated by spaces ("quoted names" may hold spaces), or `?` to list what may be picked;
  // a name that is no object's name may be a text dot's text. Only visible objects that pass the filters count.
  public partial class GetObject
  {
    bool _preSelect = true;
    GetObjectGeometryFilter _customFilter;
    ObjRef[] _picked = new ObjRef[0];

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
    /// <summary>
    /// Stored but never applied by Eligible, so it has no effect here, unlike RhinoCommon, where it
    /// narrows what may be picked by geometry attributes such as edge curves.
    /// </summary>
    public GeometryAttributeFilter GeometryAttributeFilter { get; set; } = GeometryAttributeFilter.AcceptAllAttributes;
    /// <summary>
    /// Never read here, and selected objects may be named at the prompt regardless; in RhinoCommon,
    /// objects already selected cannot be picked interactively unless this is true.
    /// </summary>
    public bool AlreadySelectedObjectSelect { get; set; }
    public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _customFilter = filter;
    /// <summary>
    /// The second argument is ignored, and pre-selected objects the filters reject are simply not
    /// counted because Eligible drops them; in RhinoCommon that argument decides how unacceptable
    /// pre-selected objects are treated.
    /// </summary>
    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;
    // Selection here is by name, always after the prompt and without highlighting, so these change nothing.
    public void EnablePostSelect(bool enable) { }
    public void AcceptEnterWhenDone(bool enable) { }
    public void EnablePressEnterWhenDonePrompt(bool enable) { }
    public void AcceptUndo(bool enable) { }
    public void EnableUnselectObjectsOnExit(bool enable) { }

    public int ObjectCount => _picked.Length;
    public ObjRef Object(int index) => _picked[index];
    public ObjRef[] Objects() => (ObjRef[])_picked.Clone();
    public GetResult Get() => GetMultiple(1, 1);

    // maximumNumber 0 means no upper limit. Objects already selected count first where pre-selection is on.
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      _picked = new ObjRef[0];
      int max = maximumNumber <= 0 ? int.MaxValue : maximumNumber;
      if (_preSelect)
      {
        var pre = Eligible().Where(o => o.IsSelected).ToList();
        if (pre.Count >= Math.Max(1, minimumNumber) && pre.Count <= max)
        {
          RhinoApp.WriteLine($"{Prompt}: {pre.Count} object(s) already selected.");
          return Done(Picked(pre));
        }
      }
      return Ask(null, line => Pick(line, minimumNumber, max), () => NothingOrCancel(minimumNumber == 0));
    }

    IEnumerable<RhinoObject> Eligible()
    {
      var f = GeometryFilter;
      return RhinoDoc.ActiveDoc.Objects.Live.Where(o => !o.IsHidden
        && (f == ObjectType.None || f == ObjectType.AnyObject || (DocGeometry.TypeOf(o.Geom) & f) != 0)
        && (_customFilter == null || _customFilter(o, o.Geom, -1))).ToList();
    }

    GetResult? Pick(string line, int min, int max)
    {
      var eligible = Eligible().ToList();
      if (line == "?")
      {
        foreach (var o in eligible) RhinoApp.WriteLine(DocGeometry.Describe(o));
        return null;
      }
      var chosen = new List<RhinoObject>();
      foreach (Match m in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
      {
        string token = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        var hits = token.Equals("all", StringComparison.OrdinalIgnoreCase) ? eligible
          : Guid.TryParse(token, out Guid id) ? eligible.Where(o => o.Id == id).ToList()
          : eligible.Where(o => o.Attributes.Name == token).ToList();
        if (hits.Count == 0) hits = eligible.Where(o => DocGeometry.Label(o.Geom) == token).ToList();
        if (hits.Count == 0) { RhinoApp.WriteLine($"Nothing selectable here is named \"{token}\"."); return null; }
        chosen.AddRange(hits.Where(o => !chosen.Contains(o)));
      }
      if (chosen.Count < min) { RhinoApp.WriteLine($"Select at least {min} object(s)."); return null; }
      if (chosen.Count > max) { RhinoApp.WriteLine(max == 1 ? "Select one object." : $"Select at most {max} objects."); return null; }
      return Picked(chosen);
    }

    GetResult Picked(List<RhinoObject> objects)
    {
      _picked = objects.Select(o => new ObjRef(o)).ToArray();
      return GetResult.Object;
    }
  }
}
