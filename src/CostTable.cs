/*
 * Shows a topmost, resizable estimate window in Rhino that lists the cost line items of a
 * CostTotal, lets the user edit names, unit prices and quantities, and fills prices and units from
 * a Notion data source. The constructor creates the Notion client and starts InitializeAsync
 * without awaiting it. That method loads the material names, builds the grid on the UI thread,
 * copies database fields onto every item and then calls UpdateTable. Cell edits go through
 * UpdateCostTotal into the shared _costTotal, and UpdateTable rebuilds _observableList from it and
 * refills the totals and profit labels. The suppressed CS4014 warning covers the async calls here
 * that are started without await.
 */
#pragma warning disable CS4014, ETO

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Eto.Drawing;
using Eto.Forms;

using AlvoZo.Functions;
using AlvoZo.Gaisan;
using AlvoZo.Settings;
using Newtonsoft.Json.Linq;

using Notion.Client;

using Rhino;
using Rhino.DocObjects;
using Rhino.UI;


/// <summary>
/// A single window per session: the constructor is private, and instances are reached through
/// Instance or ShowTable, which both store the form in the static _instance.
/// </summary>
public class CostTable : Form
{
    /// <summary>
    /// Created lazily by StartNotionClient and set to null when the form closes; every database
    /// method returns early while it is null.
    /// </summary>
    private NotionClient _notionClient;
    private bool _initFailed = false;
    private static CostTable _instance; // インスタンスを保持する静的フィールド
    readonly UITimer _positionTimer;
    private Rectangle _lastBounds;
    /// <summary>
    /// Stays null until InitializeCostTableView runs on the UI thread after the material query, so
    /// code that touches it before then must check for null, as UpdateTable does.
    /// </summary>
    private GridView<UnitCostDataItem> _gridView;
    /// <summary>
    /// Holds the rows the grid shows, including blank separator rows, while _costTotal holds the
    /// real data; UpdateTable regenerates this list from _costTotal.
    /// </summary>
    private ObservableCollection<UnitCostDataItem> _observableList;
    private Label _totalValueWithoutTax;
    private Label _totalValueWithTax;
    private Label _originalTotal;
    private Label _totalProfit;
    private Label _profitRate;
    private TextBox _ankenText;
    private TextBox _ankenNumberText;
    /// <summary>
    /// Shared by both database queries: any exception from them writes a message here, and the
    /// label is shown in the top row of the layout.
    /// </summary>
    private Label _errorLabel = new Label
    {
        Text = "",
        TextColor = Colors.Red
    };
    private WebView webView;

    /// <summary>
    /// Returns the existing form when there is one, and the costTotal argument is then ignored;
    /// only the first call, or the first call after the form closes, builds a new form from it.
    /// </summary>
    public static CostTable Instance(CostTotal costTotal)
    {
        if (_instance == null)
        {
            _instance = new CostTable(costTotal);
        }
        return _instance;
    }

    //Notion接続のための情報
     private string _notion_secret_key = "";
    /// <summary>
    /// Id of the Notion data source that both queries use; it holds the material rows.
    /// </summary>
    private string _zairyou_db_id = "YOUR_NOTION_DATABASE_ID";
    /// <summary>
    /// Property names of the Notion pages; the Update* helpers read the unit price, unit, original
    /// unit price and type from pages by these keys, and the Name key is the title property used
    /// for matching.
    /// </summary>
    private string DB_UnitPrice = "単価";
    private string DB_Name = "Name";
    private string DB_Unit = "単位";
    private string DB_TypeName = "タイプ";
    private string DB_OtherTypeName = "その他";
    private string DB_OriginalUnitPrice = "原価（単価）";
    /// <summary>
    /// Names of material rows from the database; the Name column shows them as dropdown choices,
    /// and a dropdown's selected index maps straight back to this list.
    /// </summary>
    private List<string> materialList = new List<string>();

    private CostTotal _costTotal = new CostTotal();

    /// <summary>
    /// Chooses which page properties UpdateFieldsUsingDB copies onto a matched item; each value
    /// selects one of the Update* helpers in its switch.
    /// </summary>
    public enum DBFields
    {
        UnitPrice,
        Unit,
        OriginalUnitPrice,
    }
    /// <summary>
    /// Order matters here: the client must exist before InitializeAsync starts, because the queries
    /// return early without it, and the constructor returns before the grid exists, since the view
    /// is built only after the material query finishes.
    /// </summary>
    private CostTable(CostTotal costTotal)
    {
        //Settingsからapi keyを取得
        _notion_secret_key = AlvoZo.Settings.TalvidorAppSettings.AlvoZoPlugin.Settings.GetString("NotionAPIKey", "");
        _costTotal = costTotal;
        Title = "見積もり";
        
        ClientSize = new Eto.Drawing.Size(400, 400);  // 初期サイズ

        Topmost = true;
        
        
        Resizable = true; // サイズ変更を許可

        _observableList = new ObservableCollection<UnitCostDataItem>();

        StartNotionClient();
        // Started without await, so the window can appear empty until the database calls finish
        // and the UI-thread callbacks set up the content.
        InitializeAsync();//DBの更新&ObservableListの更新
        //コレクションが更新された時にテーブルも更新
        _observableList.CollectionChanged += (s, e) =>
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                // Clearing the store first and then assigning a fresh List copy forces the grid to
                // rebind and recreate its custom cells, instead of keeping the old cell controls.
                _gridView.DataStore = null;
                _gridView.DataStore = _observableList.ToList();
            });
        };

        // フォームが閉じた時にインスタンスをクリア
        Closed += (s, e) => { 
            _instance = null;
            _notionClient = null;
        };
    }
    /// <summary>
    /// Creates the client only once; later calls see the existing client and return true. The base
    /// URL can be redirected through the NOTION_API_BASE_URL environment variable. A failure is
    /// only written to the Rhino command line, leaving the client null so every query is skipped.
    /// </summary>
    private bool StartNotionClient()
    {
        if (_notionClient == null)
        {
            try
            {
                _notionClient = NotionClientFactory.Create(new ClientOptions
                {
                    AuthToken = _notion_secret_key,
                    BaseUrl = Environment.GetEnvironmentVariable("NOTION_API_BASE_URL") ?? "https://api.notion.com/"
                });
                
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("エラー: " + ex.Message);
                return false;
            }
        }
        else
        {
            return true;
        }
    }

    private async void GetMaterialsAsyncFromDB()
    { 
        return; 
    }

    /// <summary>
    /// Runs in four steps: load materialList, build the grid on the UI thread so the Name dropdowns
    /// have their choices, refresh unit price, unit and original unit price of every item from the
    /// database, then rebuild the rows and totals from the updated data.
    /// </summary>
    private async void InitializeAsync()
    {
        await GetMaterialsFromDB();
        Eto.Forms.Application.Instance.Invoke(() => {
            InitializeCostTableView();
            _gridView.DataStore = _observableList;    
        });
        await UpdateFieldsUsingDB(_costTotal.GetAllUnitCostItems(), 
            new List<DBFields>
            {
                DBFields.UnitPrice,
                DBFields.Unit,
                DBFields.OriginalUnitPrice
            }
        );

        Eto.Forms.Application.Instance.Invoke(() => {
            // This is the first UpdateTable call that fills the rows, because calls made before
            // the grid exists return early.
            UpdateTable(_costTotal);
        });
    }

    //初期のテーブルビューを作成
    private void InitializeCostTableView()
    {
        // テーブルを初期化
        _gridView = new GridView<UnitCostDataItem>();

        // テーブルに列を追加
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "",
            Width = 25,
            DataCell = new CustomCell { 
                CreateCell = (args) => {
                    // Blank separator rows that UpdateTable inserts have a null Name, so every
                    // custom column shows an empty label for them instead of a control.
                    var item = args.Item as UnitCostDataItem;
                    if (string.IsNullOrEmpty(item?.Name))
                    {
                    
                        return new Label{Text=""};
                    }
                    // The "+" button adds a custom row right under the clicked row, in the same
                    // type group.
                    var button = new Button {
                        Text = "+"
                    };
                    button.Click += (s, e) => {
                        AddNewItem(item);
                    };
                    return button;
                }
            }
        });
        _gridView.Columns.Add(
            new GridColumn
            {
                HeaderText = "タイプ",
                DataCell = new TextBoxCell { Binding = Binding.Property((UnitCostDataItem r) => r.TypeName)}
        });

        //タイプが材料費の場合はDBから取得した値をドロップダウンリストに表示
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "Name",
            DataCell = new CustomCell { 
                CreateCell = (args) => {
                    var item = args.Item as UnitCostDataItem;
                    if (string.IsNullOrEmpty(item?.Name))
                    {
                    
                        return new Label{Text=""};
                    }
                    // Only database-backed material rows get a dropdown limited to known
                    // materials; custom rows, which have IsNew set from IsCustom, and rows of
                    // other types get a free text box.
                    if(item.TypeName == "材料費" && item.IsNew == false){
                        var dropDown = new DropDown();
                        foreach (var material in materialList)
                        {
                            dropDown.Items.Add(material);
                        }
                        // A name not found in materialList gives index -1, so the dropdown starts
                        // with nothing selected rather than failing.
                        int index = materialList.IndexOf(item.Name);
                        dropDown.SelectedIndex = index >= 0 ? index : -1; // 現在の値が見つからない場合は-1を設定
                        dropDown.SelectedIndexChanged += async (s, e) => {
                            if (dropDown.SelectedIndex >= 0)
                            {
                                item.Name = materialList[dropDown.SelectedIndex];
                                // Changing the material renames the matching cost item and then
                                // copies its price, unit and original price from the database.
                                await  UpdateCostTotal(item, item.Name, "Name");
                            }
                        };
                        return dropDown; // ドロップダウンリストをセルのコンテンツとして返す
                    }
                    else
                    {
                        var textBox = new TextBox { Text = item?.Name ?? "", };
                        // Each captured previousValue belongs to one cell, so the handler acts
                        // only on real text changes and skips events where the text is unchanged.
                        string previousValue = textBox.Text; // 初期値を保存

                        textBox.TextChanged += async (s, e) => {
                            if (textBox.Text != previousValue) // 値が変更された場合のみ処理を実行
                            {
                                item.Name = textBox.Text;
                                previousValue = textBox.Text; // 新しい値に更新
                                // Not awaited: each changed keystroke in a name box starts a
                                // rename plus a database lookup, and the totals do not refresh
                                // until UpdateTable runs.
                                UpdateCostTotal(item, textBox.Text, "Name");
                            }
                        };
                        return textBox;
                    }
                },
            },
            Editable = true,
        });
        // Unit price column: editable only for custom rows, and grey read-only for rows whose
        // price comes from the database.
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "単価",
            DataCell = new CustomCell { 
                CreateCell = (args) => {
                    var textBox = new TextBox();
                    var item = args.Item as UnitCostDataItem;
                    if (string.IsNullOrEmpty(item?.Name))
                    {
                    
                        return new Label{Text=""};
                    }
                    textBox.Text = item?.UnitPrice ?? "";
                    // A null item falls back to read-only, but null items were already returned as
                    // a blank label above.
                    bool isEditable = item?.IsNew ?? false;
                    textBox.ReadOnly = !isEditable;
                    if(!isEditable){
                        textBox.BackgroundColor = Eto.Drawing.Colors.LightGrey;
                    }
                    else{
                        textBox.BackgroundColor = Eto.Drawing.Colors.White;
                    }
                    string previousValue = textBox.Text; // 初期値を保存

                    textBox.TextChanged += async (s, e) => {
                        if (textBox.Text != previousValue) // 値が変更された場合のみ処理を実行
                        {
                            item.UnitPrice = textBox.Text;
                            previousValue = textBox.Text; // 新しい値に更新
                            // The text is stored on the display item as typed; the cost item gets
                            // the value only if it parses as a double, so non-numeric text leaves
                            // the old price in the totals.
                            UpdateCostTotal(item, textBox.Text, "UnitPrice");
                        }
                    };
                    return textBox;
                },
            },
            Editable = true,
        });
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "数量",
            DataCell = new CustomCell { 
                CreateCell = (args) => {
                    var textBox = new TextBox();
                    var item = args.Item as UnitCostDataItem;
                    if (string.IsNullOrEmpty(item?.Name))
                    {
                    
                        return new Label{Text=""};
                    }
                    textBox.Text = item?.Quantity ?? "";
                    string previousValue = textBox.Text; // 初期値を保存

                    textBox.TextChanged += async (s, e) => {
                        if (textBox.Text != previousValue) // 値が変更された場合のみ処理を実行
                        {
                            item.Quantity = textBox.Text;
                            previousValue = textBox.Text; // 新しい値に更新
                            // Same rule as the unit price: unparsable quantities keep the previous
                            // number in _costTotal, while the cell still shows the typed text.
                            UpdateCostTotal(item, textBox.Text, "Quantity");
                        }
                    };
                    return textBox;
                },
            },
            Editable = true,
        });  
        // The columns from here to the profit column are one-way bound text cells showing the
        // string snapshots made in the UnitCostDataItem constructor, so they only change when
        // UpdateTable rebuilds the rows.
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "単位",
            DataCell = new TextBoxCell { 
                Binding = Binding.Property((UnitCostDataItem r) => r.Unit),
                TextAlignment = TextAlignment.Right,
            }
        });
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "価格",
            DataCell = new TextBoxCell { 
                Binding = Binding.Property((UnitCostDataItem r) => r.Total),
                TextAlignment = TextAlignment.Right,
             }
        });
        // Column with no binding, used as a visual gap between the selling figures and the cost
        // figures.
        _gridView.Columns.Add(
            new GridColumn
            {
                HeaderText = " ",
                DataCell = new TextBoxCell {
                }
            }
        );
        _gridView.Columns.Add(
            new GridColumn
            {
                HeaderText = "原価（単価）",
                DataCell = new TextBoxCell { 
                    Binding = Binding.Property((UnitCostDataItem r) => r.OriginalUnitPrice),
                    TextAlignment = TextAlignment.Right,
                },
            }
        );
        _gridView.Columns.Add(
            new GridColumn
            {
                HeaderText = "原価（価格）",
                DataCell = new TextBoxCell { 
                    Binding = Binding.Property((UnitCostDataItem r) => r.OriginalTotal),
                    TextAlignment = TextAlignment.Right,
                },
            }
        );
        _gridView.Columns.Add(
            new GridColumn
            {
                HeaderText = "利益",
                DataCell = new TextBoxCell { 
                    Binding = Binding.Property((UnitCostDataItem r) => r.Profit),
                    TextAlignment = TextAlignment.Right,
                },
            }
        );
        _gridView.Columns.Add(new GridColumn
        {
            HeaderText = "",
            Width = 25,
            DataCell = new CustomCell { 
                CreateCell = (args) => {
                    var item = args.Item as UnitCostDataItem;
                    if (string.IsNullOrEmpty(item?.Name))
                    {
                    
                        return new Label{Text=""};
                    }

                    var button = new Button {
                        Text = "-"
                    };
                    // The row is removed from the list and from _costTotal, and then the whole
                    // table is rebuilt so the totals and profit labels take the removal into
                    // account.
                    button.Click += (s, e) => {
                        RemoveItem(item);
                        UpdateTable(_costTotal);
                    };
                    return button;
                }
            }
        });


        // お見積り金額のテーブル -
        var totalValue = new Label { Text = "お見積り金額：" };
        // Filled by UpdateTable with the totals before and after tax, prefixed with a yen sign.
        _totalValueWithoutTax = new Label { }; 
        var taxValue = new Label { Text = "（税別）" };
        var tax = new Label { Text = "" };
        _totalValueWithTax = new Label {  };
        var totalWithTax = new Label { Text = "（税込）" };
        
        var totalValueTable = new TableLayout
        {
            Rows =
            {
                new TableRow(
                    new TableCell[] { totalValue, _totalValueWithoutTax, taxValue }
                ),
                new TableRow(
                    new TableCell[] { tax, _totalValueWithTax, totalWithTax }
                )
            },
            Spacing = new Size(5, 5),
            Padding = new Padding(5)
        };

        //ankenText----
        var ankenText = new Label { Text = "件名：" };
        // Default subject and project number, which SaveToPDF passes into the PDF when the boxes
        // are left unchanged.
        _ankenText = new TextBox { Text = "TALTAZA"};
        var ankenNumberText = new Label { Text = "案件番号：" };
        _ankenNumberText = new TextBox { Text = "00001"};

        ////エラーメッセージ用
        var ErrorTable = new TableLayout
        {
            Rows =
            {
                new TableRow(
                    new TableCell[] { _errorLabel }
                ),
            },
            Spacing = new Size(5, 5),
            Padding = new Padding(5)
        };

        var ankenTable = new TableLayout
        {
            Rows =
            {
                new TableRow(
                    new TableCell[] { ankenText, _ankenText }
                ),
                new TableRow(
                    new TableCell[] { ankenNumberText, _ankenNumberText }
                ),
            },
            Spacing = new Size(5, 5),
            Padding = new Padding(5)
        };

        var leftTable = new TableLayout
        {
            Rows =
            {
               new TableRow(
                new TableCell[] { ErrorTable }
                ),
                 new TableRow(
                new TableCell[] {  totalValueTable, ankenTable }
                ),   

            }
        };

        // Cost, gross profit and profit-rate labels, also written by UpdateTable after
        // CalculateProfit.
        var originalTotal_label = new Label { Text = "原価 :" };
        _originalTotal = new Label { };
        var totalProfit_label = new Label { Text = "粗利 :" };
        _totalProfit = new Label { };
        var profitRate_label = new Label { Text = "粗利率:" };
        _profitRate = new Label { Text = "" };

        var profitTable = new TableLayout
        {
            Rows =
            {
                new TableRow(
                    new TableCell[] { originalTotal_label, _originalTotal }
                ),
                new TableRow(
                    new TableCell[] { totalProfit_label, _totalProfit }
                ),
                new TableRow(
                    new TableCell[] { profitRate_label, _profitRate }
                )
            }
        };

        // PDF作成ボタン
        var pdfButton = new Button{
            Text = "PDF作成"
        };
            // イベントハンドラを追加
        pdfButton.Click += (sender, e) =>
        {
            // Writes the PDF from the current _costTotal; edits that have not yet gone through
            // UpdateCostTotal are not included.
            SaveToPDF();

        };

        // 更新ボタン
        var updateButton = new Button{
            Text = "Update"
        };
            // イベントハンドラを追加
        updateButton.Click += (sender, e) =>
        {
            // Recomputes totals from _costTotal and rebuilds every row, which is the way to see
            // the effect of price and quantity edits in the totals.
            UpdateTable(_costTotal);

        };

        var stackButton = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Spacing = 5,
            Items = { updateButton, pdfButton, }
        };
        
        // Set to the ObservableCollection first; the CollectionChanged handler later swaps in List
        // copies.
        _gridView.DataStore = _observableList;
        var tableLayout = new TableLayout
        {
            Padding = new Padding(10),
            Rows =
            {
                // 行1 件名のキーバリュー
                new TableRow(new TableCell[] { leftTable }),
                new TableRow(new TableCell[] { new Panel { Padding = new Padding(5) } }),
                // 行2 table
                new TableRow(
                    new TableCell[] {_gridView}
                ),
                // 行3 
                new TableRow( new TableCell[] { new Panel { Padding = new Padding(5) } }),
                new TableRow(
                    new TableCell[] { profitTable }
                ),
                new TableRow( new TableCell[] { new Panel { Padding = new Padding(5) } }),
                // 行4: stackButton
                new TableRow(new TableCell[] { stackButton })
            }
        };

        // The scroll container keeps its content at natural size, so a narrow window scrolls
        // instead of squeezing the wide grid.
        Content = new Scrollable
        {
            Content = tableLayout,
            ExpandContentHeight = false, // 高さ方向の自動拡大を無効にする
            ExpandContentWidth = false   // 横方向の自動拡大を無効にする
        };
    }
    /// <summary>
    /// Uses the clicked row only as a position and a type: the new item gets a fresh Guid, quantity
    /// 1, price 0 and IsCustom true, so its price cell is editable and its name is free text. A row
    /// not in the list is ignored.
    /// </summary>
    private void AddNewItem(UnitCostDataItem item)
    {
        int index = _observableList.IndexOf(item);
        if(index >= 0){
            var newItem = new UnitCostItem{
                Id = Guid.NewGuid(),
                TypeName = item.TypeName, 
                Name = "新規項目",
                Quantity = 1,
                Unit = "",
                UnitPrice = 0,
                IsCustom = true
            };
            // The item is added to the model before the display row is made, so the edits
            // UpdateCostTotal applies later find it by TypeName and Id.
            _costTotal.AddUnitCostItem(newItem);
            var newData = new UnitCostDataItem(newItem);
            _observableList.Insert(index + 1, newData);
            RhinoApp.WriteLine("Add new Item: " + item.Name + ", isnew?" + item.IsNew);
            _gridView.DataStore = null;
            _gridView.DataStore = _observableList.ToList();
        }

    }
    /// <summary>
    /// Removes the row from the display list, then deletes the matching cost item from the first
    /// TypeCostItem that holds an item with the same type and Id. With a null _costTotal only the
    /// display row goes.
    /// </summary>
    private void RemoveItem(UnitCostDataItem item)
    {
        int index = _observableList.IndexOf(item);
        if(index >= 0){
            _observableList.RemoveAt(index);
            _gridView.DataStore = null;
            _gridView.DataStore = _observableList.ToList();
        }

        if(_costTotal==null){
            return;
        }

        // このアイテムの親であるTypeCostItemを特定し、そこからUnitCostItemを削除
        foreach(var typeCostItem in _costTotal.TypeCostItems){
            // Matching uses both TypeName and Id, the same key UpdateCostTotal uses, so a row
            // whose type text was edited no longer matches its cost item.
            var correspondItem = typeCostItem.UnitCostItems.FirstOrDefault(u => u.TypeName == item.TypeName && u.Id == item.Id);
            if(correspondItem != null){
                typeCostItem.UnitCostItems.Remove(correspondItem);
                break;
            }
        }
    }

    /// <summary>
    /// Loads the names of material rows whose type text equals "材料費"; the list is cleared first,
    /// so a failed query leaves it empty and the Name cells show empty dropdowns.
    /// </summary>
    private async Task GetMaterialsFromDB()
    {
        if (_notionClient == null)
        {
            return;
        }
        try{
            materialList.Clear();
            // Only pages whose type property equals the material label are returned, so the
            // dropdown lists only materials.
            var typeFilter = new RichTextFilter(DB_TypeName, "材料費");
            var query = new QueryDataSourceRequest{ DataSourceId = _zairyou_db_id, Filter = typeFilter};
            var dataBaseResult = await _notionClient.DataSources.QueryAsync(query);
            if (dataBaseResult.Results.Count > 0)
            {
                foreach (var queryResult in dataBaseResult.Results)
                {
                    if (queryResult is Page pageObject && pageObject.Properties.TryGetValue(DB_Name, out var namePropertyValue)) {
                        // Nameプロパティがタイトルプロパティの場合の処理
                        if (namePropertyValue is TitlePropertyValue titlePropertyValue && titlePropertyValue.Title.Count > 0)
                        {
                            // Only the first rich-text segment of the title is taken, so a title
                            // split into several segments contributes just its first part.
                            string titleName = titlePropertyValue.Title[0].PlainText;
                            materialList.Add(titleName);
                        }
                        else{
                            continue;
                        }
                    }
                }
            }
        }
        catch(Exception ex){
            // Any failure, whether from the network, the key or parsing, is reported with the same
            // message that asks for the API key in settings.
            RhinoApp.WriteLine("emSettingsでNotionAPIきーを設定してください。");
            _errorLabel.Text = "emSettingsでNotionAPIきーを設定してください。";
        }
    }

    /// <summary>
    /// Builds one title filter per item name, queries the data source once, and for each returned
    /// page copies the requested fields onto the first item whose Name equals the page title. Items
    /// with no matching page keep their values, and when several items share a name only the first
    /// is updated.
    /// </summary>
    private async Task UpdateFieldsUsingDB(List<UnitCostItem> unitCostItems, List<DBFields> dbFields)
    {
        if (_notionClient == null)
        {
            return;
        }

        // CostTotalのname要素からフィルタを作成
        //アイテムがnotion databaseに存在すれば、
        var filters = new List<TitleFilter>();

        foreach (var item in unitCostItems)
        {
            filters.Add(new TitleFilter(DB_Name, item.Name));
        }

        var compoundFilter = new CompoundFilter(filters.Cast<Filter>().ToList());
        
        //queryを作成
        var query = new QueryDataSourceRequest
        {
            DataSourceId = _zairyou_db_id,
            Filter = compoundFilter
        };

        //queryを実行
        try{
            var dataBaseResult = await _notionClient.DataSources.QueryAsync(query);

            //結果を処理します
            if (dataBaseResult.Results.Count > 0)
            {
                foreach (var queryResult in dataBaseResult.Results)
                {
                    if (queryResult is Page pageObject && pageObject.Properties.TryGetValue(DB_Name, out var namePropertyValue)) {
                        // Nameプロパティがタイトルプロパティの場合の処理
                        if (namePropertyValue is TitlePropertyValue titlePropertyValue && titlePropertyValue.Title.Count > 0)
                        {
                            string titleName = titlePropertyValue.Title[0].PlainText;
                            //最初に一致するnameのUnitCostItemを指定する
                            var matchingCostItem = unitCostItems.FirstOrDefault(item => item.Name == titleName);
                            if (matchingCostItem != null){
                                // The fields are applied in list order, and each price update
                                // calls ReCalculate on the item.
                                foreach(var dbField in dbFields){
                                    switch(dbField){
                                        case DBFields.UnitPrice:
                                            UpdateUnitPrice(pageObject, matchingCostItem);
                                            break;
                                        case DBFields.Unit:
                                            UpdateUnit(pageObject, matchingCostItem);
                                            break;
                                        case DBFields.OriginalUnitPrice:
                                            UpdateOriginalUnitPrice(pageObject, matchingCostItem);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                        else{
                            continue;
                        }
                    }
                }
            }
        }catch(Exception ex){
            RhinoApp.WriteLine("emSettingsでNotionAPIきーを設定してください。");
            _errorLabel.Text = "emSettingsでNotionAPIきーを設定してください。";
        }
    }
    
    /// <summary>
    /// Reads the unit price from a formula property and uses it only when the formula result type
    /// is "number"; any other formula result, or a missing property, leaves the price as it is.
    /// </summary>
    private void UpdateUnitPrice(Page pageObject, UnitCostItem matchingCostItem){
        if (pageObject.Properties.TryGetValue(DB_UnitPrice, out var unitPricePropertyValue)) {
            if (unitPricePropertyValue is FormulaPropertyValue formulaPropertyValue)
            {
                FormulaValue formulaValue = formulaPropertyValue.Formula;
                if (formulaValue.Type == "number")
                {
                    matchingCostItem.UnitPrice = (double)formulaValue.Number;
                    matchingCostItem.ReCalculate();
                }
            }
        }
    }
    /// <summary>
    /// Takes the first rich-text segment as the unit; an empty or missing property keeps the item's
    /// current unit.
    /// </summary>
    private void UpdateUnit(Page pageObject, UnitCostItem matchingCostItem){
        string unit = "";
        if (pageObject.Properties.TryGetValue(DB_Unit, out var unitPropertyValue)) {
            if (unitPropertyValue is RichTextPropertyValue richTextPropertyValue && richTextPropertyValue.RichText.Count > 0){
                unit = richTextPropertyValue.RichText[0].PlainText;
                matchingCostItem.Unit = unit;
            }
        }
    }
    /// <summary>
    /// Reads a plain number property; an empty number, with HasValue false, leaves the original
    /// unit price unchanged.
    /// </summary>
    private void UpdateOriginalUnitPrice(Page pageObject, UnitCostItem matchingCostItem){
        if (pageObject.Properties.TryGetValue(DB_OriginalUnitPrice, out var originalUnitPricePropertyValue)) {
            if (originalUnitPricePropertyValue is NumberPropertyValue numberPropertyValue && numberPropertyValue.Number.HasValue){
                matchingCostItem.OriginalUnitPrice = (double)numberPropertyValue.Number;
                matchingCostItem.ReCalculate();
            }
        }
    }
    /// <summary>
    /// Unlike the other helpers, this always assigns a type: a missing or empty property falls back
    /// to the DB_OtherTypeName label.
    /// </summary>
    private void UpdateTypeName(Page pageObject, UnitCostItem matchingCostItem){
        string typeName;
        if (pageObject.Properties.TryGetValue(DB_TypeName, out var typeNamePropertyValue)) {
            if (typeNamePropertyValue is RichTextPropertyValue richTextPropertyValue && richTextPropertyValue.RichText.Count > 0){
                typeName = richTextPropertyValue.RichText[0].PlainText;
            }else{
                typeName = DB_OtherTypeName;
            }
        }else{
                typeName = DB_OtherTypeName;
            }
        matchingCostItem.TypeName = typeName;
    }
    /// <summary>
    /// Looks up the cost item for an edited row by TypeName and Id and applies the change. A rename
    /// sets the name only when it is non-empty and then reloads the price fields from the database,
    /// while price and quantity edits are applied only when the text parses as a double. The totals
    /// are not recalculated here.
    /// </summary>
    private async Task UpdateCostTotal(UnitCostDataItem item, string newValueText, string updatingField){
        if(_costTotal != null){
            var itemFound = false;
            
            foreach(var typeCostItem in _costTotal.TypeCostItems){
                var correspondItem = typeCostItem.UnitCostItems.FirstOrDefault(u => u.TypeName == item.TypeName && u.Id == item.Id);
                if(correspondItem != null){
                    itemFound = true;
                    switch(updatingField){
                        case "Name":
                            if (!string.IsNullOrEmpty(newValueText))
                            {
                                correspondItem.Name = newValueText;
                            }
                            await UpdateFieldsUsingDB(
                                new List<UnitCostItem> { correspondItem },
                                new List<DBFields> {
                                DBFields.UnitPrice, DBFields.Unit, DBFields.OriginalUnitPrice,
                            });

                            break;
                        case "UnitPrice":
                            if (double.TryParse(newValueText, out double unitPrice))
                            {
                                correspondItem.UnitPrice = unitPrice;
                            }
                            break;
                        case "Quantity":
                            if (double.TryParse(newValueText, out double quantity))
                            {
                                correspondItem.Quantity = quantity;
                            }
                            break;
                        default:
                            break;
                    }
                    // Leaves the loop after the first match, so only one TypeCostItem is changed.
                    break; // マッピングが見つかったらループを抜ける
                }
            }

            // A row with no matching cost item becomes a new item in the first TypeCostItem of the
            // same type, with only the edited number set and the rest zero. If no TypeCostItem has
            // that type, the edit reaches no model data.
            if(!itemFound){
                foreach(var typeCostItem in _costTotal.TypeCostItems){

                    if(typeCostItem.TypeName == item.TypeName){
                        var newCostItem = new UnitCostItem{
                            Id = item.Id,
                            TypeName = item.TypeName,
                            Name = item.Name,
                            UnitPrice = updatingField == "UnitPrice" ? double.Parse(newValueText) : 0, 
                            Quantity = updatingField == "Quantity" ? double.Parse(newValueText) : 0,
                            Unit = item.Unit,
                            Total = 0,
                            OriginalUnitPrice = 0,
                            OriginalTotal = 0,
                            Profit = 0,
                        };
                        typeCostItem.UnitCostItems.Add(newCostItem);
                        await UpdateFieldsUsingDB(
                            new List<UnitCostItem> { newCostItem },
                            new List<DBFields> {
                            DBFields.UnitPrice, DBFields.Unit, DBFields.OriginalUnitPrice,
                        });
                        return;
                    }
                }
            }
        }
    }



    // - UpdateTable
    public void UpdateTable(CostTotal costTotal){ 
        // Storing the argument makes later edits, removals and PDF output work on this CostTotal.
        _costTotal = costTotal;
        // Until the first database query has built the table, InitializeAsync fills it from _costTotal.
        if (_gridView == null) return;
        _observableList.Clear();
        try{
            // Totals are computed before the rows are built, because the row snapshots copy Total,
            // OriginalTotal and Profit as they are at this point.
            costTotal.CalculateTotal();
            // Flattens all items, groups them by type in order of first appearance, and adds a
            // blank row after each group. Example: items A and B of type X and C of type Y give A,
            // B, blank, C, blank.
            var orderedItems = costTotal.TypeCostItems
                .SelectMany(tci => tci.UnitCostItems) // TypeCostItem リストを展開して UnitCostItem リストを取得
                .Select(item => new CostTable.UnitCostDataItem(item)) // UnitCostItem を UnitCostDataItem に変換
                .GroupBy(item => item.TypeName) // TypeName でグループ化
                .SelectMany(group => {
                    var groupList = group.ToList();
                    var emptyItem = new CostTable.UnitCostDataItem(); 

                    return groupList.Concat(new[] { emptyItem });
                })
                .ToList();

            foreach (var item in orderedItems)
            {
                _observableList.Add(item);
            }
            _gridView.DataStore = _observableList;
            _totalValueWithoutTax.Text = "￥" + costTotal.GetTotalWithoutTax().ToString();
            _totalValueWithTax.Text = "￥" + costTotal.GetTotalWithTax().ToString();
            costTotal.CalculateProfit();
            _originalTotal.Text = "￥" + costTotal.GetOriginalTotal().ToString();
            _totalProfit.Text = "￥" + costTotal.GetTotalProfit().ToString();
            // The rate is multiplied by 100 for display; a rate of 0.25 shows as "25%".
            _profitRate.Text = (costTotal.GetProfitRate()*100).ToString() + "%";
        }
        catch(Exception ex){
            // Any exception from the calculations is only written to the command line, so the
            // labels can keep old values while the list is partly filled.
            RhinoApp.WriteLine("エラー: " + ex.Message);
        }

    }

    /// <summary>
    /// Saves next to the active Rhino document. If that directory does not exist, for example
    /// because GetDirectoryName returned null, it saves to the Downloads folder instead, always
    /// under the same fixed file name.
    /// </summary>
    private void SaveToPDF()
    {
        var writePDF = new CreatePDFDocument();
        if(_costTotal != null){
            Dictionary<string, string> ankenDictionary = new Dictionary<string, string>();
            ankenDictionary.Add("AnkenName",_ankenText.Text ?? "TALTAZA");
            ankenDictionary.Add("AnkenNumber", _ankenNumberText.Text ?? "00001");
            ////エクスポート
            string SavePath;
            string folderPath =  Path.GetDirectoryName(RhinoDoc.ActiveDoc.Path);
            if(!Directory.Exists(folderPath)){
                folderPath = GetDownloadFolderPath();
            }
            SavePath =folderPath;
            SavePath = Path.Combine(SavePath, "概算見積もり.pdf");
            writePDF.CreateCostPDF(_costTotal, ankenDictionary, SavePath);
        }
    }
    /// <summary>
    /// All three named platforms resolve to a Downloads folder under the user's home directory; any
    /// other platform uses the home directory itself.
    /// </summary>
    private string GetDownloadFolderPath()
    {
        // ユーザーのホームディレクトリを取得
        string homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // プラットフォームに応じたDownloadsフォルダのパスを決定
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windowsの場合
            return Path.Combine(homeDirectory, "Downloads");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // macOSの場合
            return Path.Combine(homeDirectory, "Downloads");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Linuxの場合
            return Path.Combine(homeDirectory, "Downloads");
        }
        else
        {
            // その他のOSの場合
            return homeDirectory;
        }
    }

    /// <summary>
    /// Works on the static _instance rather than on this object; it does nothing when no form
    /// exists, shows a hidden one, and brings a visible one to the front.
    /// </summary>
    public void ShowTable(){
        if (_instance != null){
            if (!_instance.Visible){
                _instance.Show();
            }else{          
                _instance.BringToFront();
            }
        }
    }
    
    /// <summary>
    /// Creates and shows a form the first time. Otherwise it swaps in the new CostTotal, rebuilds
    /// the table and then shows or raises the existing window.
    /// </summary>
    public void ShowTable(CostTotal costTotal){
        if(_instance == null){
            _instance = new CostTable(costTotal);
            _instance.Show();
        }else{
            _instance._costTotal = costTotal;
            _instance.UpdateTable(costTotal);
            if (!_instance.Visible){                         
                _instance.Show();
            }else{          
                _instance.BringToFront();
            }   
        }
    }

    /// <summary>
    /// Hiding only sets Visible to false, so the form and its state survive and the next show
    /// reuses it; only closing the window clears _instance.
    /// </summary>
    public void ToggleVisibility(CostTotal costTotal, bool show)
    {
        if(show){
            ShowTable(costTotal);
        }
        else{
            if(_instance != null){
                _instance.Visible = false;
            }
        }
    }
    #region テーブルのドッキング処理
    /// <summary>
    /// Puts the form near the bottom-right corner of Rhino's main window, 20 pixels from the right
    /// edge and 60 from the bottom, and moves it only when the Rhino bounds differ from the last
    /// ones seen, so the user can still drag the form until Rhino itself moves or resizes.
    /// </summary>
    private void TrackRhinoPosition(){
            // Rhinoウィンドウの現在のメインウィンドウを取得
            var rhinoWindow = Rhino.UI.RhinoEtoApp.MainWindow;
            if (rhinoWindow == null)
                return;

            // RhinoウィンドウのBounds情報を取得
            var rhinoBounds = rhinoWindow.Bounds;
            // 前回と比較して変更があった場合だけ更新
            if (rhinoBounds != _lastBounds)
            {
                _lastBounds = rhinoBounds;
                 // Rhinoウィンドウの右下に配置
                Location = new Eto.Drawing.Point(
                    rhinoBounds.Right - Width - 20,  // Rhinoウィンドウの右端からEtoフォームの幅を引いた位置
                    rhinoBounds.Bottom - Height - 60 // Rhinoウィンドウの下端からEtoフォームの高さを引いた位置
                );
            }
    }
    #endregion

    /// <summary>
    /// String-typed row model for the grid. The parameterless constructor leaves every field null,
    /// which gives the blank separator rows, and the other constructor takes a one-time text
    /// snapshot of a UnitCostItem.
    /// </summary>
    public class UnitCostDataItem
    {
        /// <summary>
        /// Copied from IsCustom; it makes the unit price editable and makes the Name cell a text
        /// box instead of the material dropdown.
        /// </summary>
        public bool IsNew { get; set; }
        public Guid Id {get; set; }
        public string TypeName { get; set; }
        public string Name { get; set; }
        public string UnitPrice { get; set; }
        public string Quantity { get; set; }
        public string Unit { get; set; }
        public string Total { get; set; }
        public string OriginalUnitPrice { get; set; }
        public string OriginalTotal { get; set; }
        public string Profit { get; set; }
        public UnitCostDataItem()
        {
        }
        public UnitCostDataItem(UnitCostItem unitCostItem)
        {
            Id = unitCostItem.Id;
            TypeName = unitCostItem.TypeName;
            Name = unitCostItem.Name;
            // Numbers are turned into text with the current culture's default format, and edits
            // are parsed back with double.TryParse using the same culture.
            UnitPrice = unitCostItem.UnitPrice.ToString();
            Quantity = unitCostItem.Quantity.ToString();
            Unit = unitCostItem.Unit;
            Total = unitCostItem.Total.ToString();
            OriginalUnitPrice = unitCostItem.OriginalUnitPrice.ToString();
            OriginalTotal = unitCostItem.OriginalTotal.ToString();   
            Profit = unitCostItem.Profit.ToString();            
            IsNew = unitCostItem.IsCustom;
        }
    }
}

#pragma warning restore CS4014, ETO
