/*
 * Opens a settings window in which each shown setting is edited live: every change to a radio
 * button or text box is written at once into the plug-in settings, under the setting's property
 * name. The command keeps at most one window, creating it on the first run and forgetting it when
 * it closes. The window builds one row per setting by reading the property type from
 * TalvidorAppSettings and records the rows that the Default button may reset. It resets them from
 * DefaultSettings by the same name. Setting the controls fires their change handlers, which store
 * the default values, so OK only closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.IO;
using Rhino.PlugIns;
using Rhino.UI;

namespace AlvoZo.Settings
{
  public class TalvidorSettingsCommand : Rhino.Commands.Command
  {
    static TalvidorSettingsCommand _instance;
    public TalvidorSettingsCommand()
    {
      _instance = this;
    }

    ///<summary>The only instance of the TalvidorSettingsCommand command.</summary>
    public static TalvidorSettingsCommand Instance => _instance;



    /// <summary>
    /// Non-null only while a settings window is open; OnFormClosed clears it.
    /// </summary>
    TalvidorSettingsPanel Form { get; set; }

    public override string EnglishName

    {

      get
      {
        var attribute = typeof(TalvidorSettingsCommand).Assembly.GetCustomAttribute<AssemblyTitleAttribute>();
        // The assembly title decides the command name: "TalvidorDesignToolsLab" registers
        // emLabSettings, and any other title registers emSettings.
        return attribute.Title == "TalvidorDesignToolsLab" ? "emLabSettings" : "emSettings";
      }

    }

    /// <summary>
    /// A second run while the window is still open creates nothing and shows nothing new; it just
    /// returns Success.
    /// </summary>
    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      if (Form == null)
      {
        Form = new TalvidorSettingsPanel();
        Form.Closed += OnFormClosed;
        Form.Show();
      }

      return Rhino.Commands.Result.Success;
    }

    /// <summary>
    /// Disposing and clearing Form lets the next run of the command build a fresh window.
    /// </summary>
    private void OnFormClosed(object sender, EventArgs e)
    {
      Form.Dispose();
      Form = null;
    }


  }
  public class TalvidorSettingsPanel : Form
  {
    private Font font;
    public Label versionLabel;
    PrivateFontCollection pfc;
    FontFamily fieldFont;
    /// <summary>
    /// Maps each setting name to its controls, for rows built with addToDefault; OnDefault walks
    /// only these three maps.
    /// </summary>
    Dictionary<string, (RadioButton yesRadio, RadioButton noRadio)> _boolSettingsUIStore;
    Dictionary<string, TextBox> _doubleSettingsUIStore;
    Dictionary<string, TextBox> _stringSettingsUIStore;
    public TalvidorSettingsPanel()
    {
      versionLabel = new Label();
      // The custom font collection must hold at least one family, because Families[0] is read for
      // both the label and field fonts.
      pfc = TalvidorDesignToolsUtility.InitCustomLabelFont();
      _boolSettingsUIStore = new Dictionary<string, (RadioButton yesRadio, RadioButton noRadio)>();
      _doubleSettingsUIStore = new Dictionary<string, TextBox>();
      _stringSettingsUIStore = new Dictionary<string, TextBox>();

      Title = TalvidorToolsPlugin.GetLocalizedString("SettingsPanelTitle");
      ClientSize = new Size(400, 450);
      var customLabelFont = new FontFamily(pfc.Families[0].Name);
      fieldFont = new FontFamily(pfc.Families[0].Name);
      // フォントの設定
      font = new Font(customLabelFont, 9, FontStyle.Bold, FontDecoration.None); // スタイルと装飾を指定
      // バージョン番号を取得
      string version = TalvidorToolsPlugin.GetCurrentVersion();

      // Set up the label for version information

      versionLabel = new Label
      {
        Text = $"v{version}",
        TextColor = new Color(1, 1, 1, 1),
        Font = new Font(customLabelFont, 7, FontStyle.Bold, FontDecoration.None),
      };

      // NotionAPIKey is built with addToDefault false, so the Default button leaves it untouched;
      // HozoToleranceSetting is registered and does get reset.
      var notionApiKeyField = CreateSettingsField("NotionAPIKey", false);
      var hozoToleranceField = CreateSettingsField("HozoToleranceSetting");

      // 親となるStackLayoutを作成
      var content = new StackLayout
      {
        Orientation = Orientation.Vertical,
        HorizontalContentAlignment = HorizontalAlignment.Left,
      };

      // 1つ目のStackLayout: TableLayout
      content.Items.Add(new StackLayout
      {
        Padding = 30, // 上下左右のパディング
        Spacing = 0,  // 子コントロール間のスペース
        HorizontalContentAlignment = HorizontalAlignment.Left, // 左に整列
        Items =
                    {
                        new StackLayout
                        {
                            Padding = 10, // 上下左右のパディング
                            Spacing = 20, // 子コントロール間のスペース
                            Items =
                            {
                                new ImageView
                                {
                                    // GetBitmapFromName throws when no resource name contains
                                    // "emarflogo", so a missing image makes the constructor fail.
                                    Image = GetBitmapFromName("emarflogo"), // 画像を指定
                                },
                                versionLabel,         // ラベルを追加

      },
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                        },
                        notionApiKeyField,
                        hozoToleranceField

  }
      });

      // 2つ目のStackLayout: ボタン
      content.Items.Add(null); // スペースを追加
      content.Items.Add(new StackLayout
      {
        Orientation = Orientation.Horizontal, // 横方向に並べる
        HorizontalContentAlignment = HorizontalAlignment.Left, // 左に整列
        Padding = new Padding(20, 20), // パディングを指定
        Spacing = 20, // ボタン間のスペース
        Items =
                {
                    new Button(OnDefaultButtonClick)
                    {
                        // Runs OnDefault, which resets only the registered rows; those values are
                        // stored at once through the controls' change handlers.
                        Text = "デフォルト",
                        Width = 120,
                        BackgroundColor = TalvidorDesignToolsUtility.ColorFromHex("#009AA5"), // 青緑色の背景
                        TextColor = new Color(1, 1, 1, 1), // 白色のテキスト
                        Font = font // フォントを設定,
                    },
                    new Button(OnOkButtonClick)
                    {
                        Text = "OK",
                        Width = 120,
                        BackgroundColor = TalvidorDesignToolsUtility.ColorFromHex("#009AA5"), // 青緑色の背景
                        TextColor = new Color(1,1,1,1), // 白色のテキスト
                        Font = font // フォントを設定,

                    }
                }
      });

      // Set the content into Form's Content property
      this.Content = content;
      // BackgroundColor for the form
      BackgroundColor = TalvidorDesignToolsUtility.ColorFromHex("#008892"); // 水色の背景"
    }

    /// <summary>
    /// Each name is looked up as a property of DefaultSettings, so a registered row needs a default
    /// with the same name and type; for now only HozoToleranceSetting is in any map.
    /// </summary>
    private void OnDefault()
    {
      // DefaultSettingsのBool設定をデフォルト値に戻す
      foreach (var kvp in _boolSettingsUIStore)
      {
        SetDefaultBoolSetting(kvp.Key);
      }
      foreach (var kvp in _doubleSettingsUIStore)
      {
        SetDefaultDoubleSetting(kvp.Key);
      }
      foreach (var kvp in _stringSettingsUIStore)
      {
        SetDefaultStringSetting(kvp.Key);
      }
    }

    private void OnClose()
    {
      this.Close();
    }

    /// <summary>
    /// Sets the Yes or No radio button to the bool default; checking a button fires its
    /// CheckedChanged handler, which saves the value.
    /// </summary>
    private void SetDefaultBoolSetting(string settingName)
    {
      // DefaultSettingsプロパティを取得
      var property = typeof(DefaultSettings).GetProperty(settingName, BindingFlags.Public | BindingFlags.Static);
      if (property == null)
      {
        return;
      }

      // 設定のデフォルト値を取得
      var defaultValue = (bool)property.GetValue(null);

      // UIストアから対応するRadioButtonを取得し、デフォルト値を設定
      if (_boolSettingsUIStore.TryGetValue(settingName, out var radioButtons))
      {
        radioButtons.yesRadio.Checked = defaultValue;
        radioButtons.noRadio.Checked = !defaultValue;
      }
    }

    private void SetDefaultDoubleSetting(string settingName)
    {
      // DefaultSettingsプロパティを取得
      var property = typeof(DefaultSettings).GetProperty(settingName, BindingFlags.Public | BindingFlags.Static);
      if (property == null)
      {
        return;
      }

      // 設定のデフォルト値を取得
      var defaultValue = (double)property.GetValue(null);

      // UIストアから対応するTextBoxを取得し、デフォルト値を設定
      if (_doubleSettingsUIStore.TryGetValue(settingName, out var textBox))
      {
        // For HozoToleranceSetting this writes 0.001's culture-formatted text into the box; its
        // TextChanged handler then parses that text and saves 0.001.
        textBox.Text = defaultValue.ToString();
      }
    }

    /// <summary>
    /// Same pattern as the bool and double resets; the new text is saved through the box's
    /// TextChanged handler.
    /// </summary>
    private void SetDefaultStringSetting(string settingName)
    {
      // DefaultSettingsプロパティを取得
      var property = typeof(DefaultSettings).GetProperty(settingName, BindingFlags.Public | BindingFlags.Static);
      if (property == null)
      {
        return;
      }

      // 設定のデフォルト値を取得
      var defaultValue = (string)property.GetValue(null);

      // UIストアから対応するTextBoxを取得し、デフォルト値を設定
      if (_stringSettingsUIStore.TryGetValue(settingName, out var textBox))
      {
        textBox.Text = defaultValue;
      }
    }

    /// <summary>
    /// Looks up a public static property of TalvidorAppSettings whose name equals settingName,
    /// which is also the settings key. An unknown name or a type other than bool, double or string
    /// yields an empty layout, so no field appears.
    /// </summary>
    private StackLayout CreateSettingsField(string settingName, bool addToDefault = true)
    {
      // settingNameからプロパティを取得
      var property = typeof(TalvidorAppSettings).GetProperty(settingName, BindingFlags.Public | BindingFlags.Static);
      if (property != null)
      {
        if (property.PropertyType == typeof(bool)) // boolの場合は、Yes/Noのラジオボタンを作成
        {
          return CreateBoolSettings(settingName, addToDefault);
        }
        else if (property.PropertyType == typeof(double)) // doubleの場合は、TextBoxを作成
        {
          return CreateDoubleSettings(settingName, addToDefault);
        }
        else if (property.PropertyType == typeof(string)) // stringの場合は、TextBoxを作成
        {
          return CreateStringSettings(settingName, addToDefault);
        }
      }
      // An unknown name or any other property type yields an empty layout, so nothing is shown for
      // that setting.
      return new StackLayout();
    }

    private StackLayout CreateBoolSettings(string settingName, bool addToDefault)
    {
      var localizedKey = TalvidorToolsPlugin.GetLocalizedString(settingName);
      // When the localized lookup returns text containing "Key not found", the raw setting name is
      // used as the label instead.
      if (localizedKey.Contains("Key not found"))
      {
        localizedKey = settingName;
      }
      // Reads the store directly with false as fallback, not the value from DefaultSettings.
      var currentSetting = TalvidorAppSettings.AlvoZoPlugin.Settings.GetBool(settingName, false); ;

      // Yes/Noのラジオボタンを作成
      var yesRadio = new RadioButton { Text = "Yes" };
      // Passing yesRadio as the controller puts both buttons in one group, so checking one
      // unchecks the other.
      var noRadio = new RadioButton(yesRadio) { Text = "No" };
      yesRadio.Checked = currentSetting;
      noRadio.Checked = !currentSetting;

      // Each handler writes only when its own button becomes checked, so a toggle stores one value
      // and not two.
      yesRadio.CheckedChanged += (s, e) =>
      {
        if (yesRadio.Checked)
        {
          TalvidorAppSettings.AlvoZoPlugin.Settings.SetBool(settingName, true);
        };
      };
      noRadio.CheckedChanged += (s, e) =>
      {
        if (noRadio.Checked)
        {
          TalvidorAppSettings.AlvoZoPlugin.Settings.SetBool(settingName, false);
        };
      };

      // UIストアにラジオボタンを登録
      if (addToDefault)
      {
        _boolSettingsUIStore[settingName] = (yesRadio, noRadio);
      }

      // 親となるStackLayoutを作成
      var content = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Padding = 10, // 上下左右のパディング
        Spacing = 20, // 子コントロール間のスペース
      };

      content.Items.Add(new Label
      {
        Text = localizedKey,
        TextColor = new Color(1, 1, 1, 1),
        Font = new Font(fieldFont, 7, FontStyle.Bold, FontDecoration.None),
      });
      content.Items.Add(yesRadio);
      content.Items.Add(noRadio);

      return content;
    }

    private StackLayout CreateDoubleSettings(string settingName, bool addToDefault)
    {
      var localizedKey = TalvidorToolsPlugin.GetLocalizedString(settingName);
      if (localizedKey.Contains("Key not found"))
      {
        localizedKey = settingName;
      }
      // Reads with 0.0 as fallback; this value is also what the box returns to after text that
      // does not parse.
      var currentValue = TalvidorAppSettings.AlvoZoPlugin.Settings.GetDouble(settingName, 0.0);

      var valueTextBox = new TextBox { Text = currentValue.ToString() };

      // Every edit that parses is saved at once. Text that does not parse, including "" or a lone
      // "-", is replaced by the value read at build time. That replacement fires this handler
      // again and saves that value. For example, built with 0.001, typing "x" restores "0.001" and
      // saves 0.001.
      valueTextBox.TextChanged += (sender, e) =>
      {
        if (double.TryParse(valueTextBox.Text, out var newValue))
        {
          TalvidorAppSettings.AlvoZoPlugin.Settings.SetDouble(settingName, newValue);
        }
        else
        {
          valueTextBox.Text = currentValue.ToString();
        }
      };

      // UIストアにTextBoxを登録
      if (addToDefault)
      {
        _doubleSettingsUIStore[settingName] = valueTextBox;
      }

      // 親となるStackLayoutを作成
      var content = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Padding = 10, // 上下左右のパディング
        Spacing = 20, // 子コントロール間のスペース
      };


      content.Items.Add(new Label
      {
        Text = localizedKey,
        TextColor = new Color(1, 1, 1, 1),
        Font = new Font(fieldFont, 7, FontStyle.Bold, FontDecoration.None),
      });
      content.Items.Add(valueTextBox);

      return content;


    }

    private StackLayout CreateStringSettings(string settingName, bool addToDefault)
    {
      var localizedKey = TalvidorToolsPlugin.GetLocalizedString(settingName);
      if (localizedKey.Contains("Key not found"))
      {
        localizedKey = settingName;
      }
      var currentValue = TalvidorAppSettings.AlvoZoPlugin.Settings.GetString(settingName, "");
      var valueTextBox = new TextBox { Text = currentValue.ToString() };

      // Saves on every keystroke with no validation; an empty box saves an empty string.
      valueTextBox.TextChanged += (sender, e) =>
      {
        TalvidorAppSettings.AlvoZoPlugin.Settings.SetString(settingName, valueTextBox.Text);
      };

      // UIストアにTextBoxを登録
      if (addToDefault)
      {
        _stringSettingsUIStore[settingName] = valueTextBox;
      }

      // 親となるStackLayoutを作成
      var content = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Padding = 10, // 上下左右のパディング
        Spacing = 20, // 子コントロール間のスペース

      };
      content.Items.Add(new Label
      {
        Text = localizedKey,
        TextColor = new Color(1, 1, 1, 1),
        Font = new Font(fieldFont, 7, FontStyle.Bold, FontDecoration.None),
      });
      content.Items.Add(valueTextBox);

      return content;
    }

    // ResourceのファイルからBitmapを作成
    private Bitmap GetBitmapFromName(string imageName)
    {
      var assembly = Assembly.GetExecutingAssembly();

      var resourceName = assembly.GetManifestResourceNames()
                                .FirstOrDefault(x => x.Contains(imageName));
      if (resourceName == null)
      {
        throw new ArgumentException($"Resource with name containing '{imageName}' not found.", nameof(imageName));
      }

      // The using declaration keeps the resource stream open until the method returns, after its
      // bytes are copied.
      using var stream = assembly.GetManifestResourceStream(resourceName);
      byte[] imageBytes;
      using (var memoryStream = new MemoryStream())
      {
        stream.CopyTo(memoryStream);
        imageBytes = memoryStream.ToArray();
      }

      // The bitmap is built from a byte copy held in memory, so it does not depend on the resource
      // stream after that stream is disposed.
      return new Bitmap(imageBytes);
    }

    private void OnDefaultButtonClick(object sender, EventArgs e)
    {
      OnDefault();
    }
    /// <summary>
    /// Settings are already saved as they are edited, so OK only closes the window; closing raises
    /// Closed, which the command uses to dispose and forget the window.
    /// </summary>
    private void OnOkButtonClick(object sender, EventArgs e)
    {
      OnClose();
    }
  }

}
