/*
 * Keeps plug-in settings in the plug-in's own settings store, and DefaultSettings supplies the
 * value used for any key that has not been saved. Each TalvidorAppSettings property reads and
 * writes the key that has its own name, through AlvoZoPlugin, the plug-in looked up by its Guid
 * when the class is first used.
 */
using System;
using System.Text;
using Rhino.PlugIns;

namespace AlvoZo.Settings
{
  /// <summary>
  /// The property names here must equal those in TalvidorAppSettings and have the same types. The
  /// reset code finds them by name through reflection and casts the values.
  /// </summary>
  public static class DefaultSettings
  {
    public static bool IsSettingsAvailable => true;
    public static double HozoToleranceSetting => 0.001;
    public static string NotionAPIKey => "";
    public static string OAuthAuthState => "";
  }
  public class TalvidorAppSettings

  {
    public static bool IsSettingsAvailable
    {
      get
      {
        // The key string must equal the property name, because the settings panel reads and writes
        // keys by property name.
        return AlvoZoPlugin.Settings.GetBool("IsSettingsAvailable", DefaultSettings.IsSettingsAvailable);
      }
      set
      {
        AlvoZoPlugin.Settings.SetBool("IsSettingsAvailable", value);
      }
    }
    public static double HozoToleranceSetting
    {
      get
      {
        // Returns 0.001 from DefaultSettings until a value has been saved under this key.
        return AlvoZoPlugin.Settings.GetDouble("HozoToleranceSetting", DefaultSettings.HozoToleranceSetting);
      }
      set
      {
        AlvoZoPlugin.Settings.SetDouble("HozoToleranceSetting", value);
      }
    }
    public static string NotionAPIKey
    {
      get
      {
        return AlvoZoPlugin.Settings.GetString("NotionAPIKey", DefaultSettings.NotionAPIKey);
      }
      set
      {
        AlvoZoPlugin.Settings.SetString("NotionAPIKey", value);
      }
    }

    public static string OAuthAuthState
    {
      get
      {
        return AlvoZoPlugin.Settings.GetString("OAuthAuthState", DefaultSettings.OAuthAuthState);
      }
      set
      {
        AlvoZoPlugin.Settings.SetString("OAuthAuthState", value);
      }
    }


    // 新しい設定を追加する時には、ファイルの書き方は、DefaultSettingsクラスのIsSettingsAvailableプロパティの書き方を参考にしてください
    public static readonly PlugIn AlvoZoPlugin = PlugIn.Find(new Guid("9a6d849c-ab90-4e98-bbfb-774cc9068fc5"));
  }
}
