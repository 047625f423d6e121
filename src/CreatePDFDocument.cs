/*
 * Renders a cost estimate as an A4 PDF by laying out one MigraDoc table of 8 columns and
 * addressing every cell by fixed row and column indices. CreateCostPDF keeps the cost total in a
 * field and installs the embedded Japanese font resolver. It then runs the section builders in a
 * fixed order: page setup, columns and rows, header labels, item rows, totals, project info, then
 * the remarks block. AddDataTable must run before SetUpBottomRows, because it sets remarkRow from
 * the number of rows it wrote. The finished document is rendered and saved to the given path, and
 * failures are written to the Rhino command line instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharpCore.Fonts;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.DocumentObjectModel.Shapes.Charts;
using MigraDocCore.Rendering;
using System.IO;
using Rhino;

/// <summary>
/// Builds an A4 quote as a grid of 8 columns by at least 41 rows, more when the items need them.
/// Every section writes into cells addressed by row and column index.
/// </summary>
public class CreatePDFDocument
{
    /// <summary>
    /// Set at the start of each CreateCostPDF call and read by SetUpTable, AddDataTable and
    /// AddTotal, so those methods only work after it is assigned.
    /// </summary>
    AlvoZo.Gaisan.CostTotal _costToal;
    /// <summary>
    /// Writes the PDF to fileName, and parameters supplies the project name and number read by
    /// AddProjectInfo. A render or save error is logged and ends the method without rethrowing, so
    /// the caller gets no failure signal other than the log line.
    /// </summary>
    public void CreateCostPDF( AlvoZo.Gaisan.CostTotal costToal, Dictionary<string,string> parameters, string fileName)
    {
        _costToal = costToal;

        // Create a new MigraDoc document
        Document document = new Document();

        // The resolver is process-wide and must be set before rendering, or the "NotoSansJP"
        // family used by every paragraph cannot be resolved. Once used it cannot be replaced, so
        // a later PDF keeps the one already set.
        if (!(GlobalFontSettings.FontResolver is JapaneseFontResolver)) GlobalFontSettings.FontResolver = new JapaneseFontResolver();

        // Add a section to the document
        Section section = document.AddSection();
        // Set page size and margins
        SetUpPage(section);

        // Splits the printable width evenly: (21 - 2 × 2) / 8 = 2.125 cm per column. This must run
        // before SetUpTable, which reads columnWidth when it adds the columns.
        columnWidth = (a4Width - (2 * marginValue)) / totalColumns;

        // Create table
        Table table = section.AddTable();
        // Rows must exist before any cell is addressed, because the later builders only index rows
        // and never add them.
        SetUpTable(table);
        SetUpHeaderRows(table);
        AddDataTable(table);
        AddTotal(table);
        AddProjectInfo(table, parameters);
        SetUpBottomRows(table);
        if (document == null)
        {
            RhinoApp.WriteLine("PDF Error: Document is null.");

            return;
        }

        // Use PdfDocumentRenderer to render the document to a PDF file
        PdfDocumentRenderer renderer = new PdfDocumentRenderer(true);
        // The renderer was built with true, which in MigraDoc selects Unicode text encoding,
        // needed for the Japanese strings. RenderDocument lays out the pages before Save writes
        // them.
        renderer.Document = document;

        // Render the document
        try
        {
            renderer.RenderDocument();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("PDF Error 2: " + ex.Message);
            return;
        }

        // Save the PDF file
        try
        {
            // An IO failure here is only logged, and the method returns.
            renderer.Save(fileName);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("PDF Error 3: " + ex.Message);
            return;
        }
    }
    /// <summary>
    /// Uses 2 cm on every side, the same marginValue that the column-width calculation subtracts
    /// twice.
    /// </summary>
    void SetUpPage(Section section)
    {
        // Set page size to A4 with margins
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = Orientation.Portrait;
        section.PageSetup.TopMargin = Unit.FromCentimeter(marginValue);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(marginValue); ;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(marginValue); ;
        section.PageSetup.RightMargin = Unit.FromCentimeter(marginValue); ;
    }

    /// <summary>
    /// Adds 8 equal, centered columns, then every row of the page at a height of 0.6 cm each.
    /// </summary>
    void SetUpTable(Table table)
    {
        // Define columns
        for (int i = 0; i < totalColumns; i++)
        {
            Column column = table.AddColumn(Unit.FromCentimeter(columnWidth));
            column.Format.Alignment = ParagraphAlignment.Center;
        }

        // Define rows: the type and item rows start at row 8, then a blank row, the remarks label
        // and the seven rows of the remark box.
        totalRows = Math.Max(totalRows, dataStartRow + 10 + _costToal.TypeCostItems.Sum(t => 1 + t.UnitCostItems.Count));
        // Every row index used later, up to remarkRow + 7, must be created in this loop.
        for (int i = 0; i < totalRows; i++)
        {
            Row row = table.AddRow();
            row.Height = Unit.FromCentimeter(rowHeight);
        }
    }
    /// <summary>
    /// Writes the title on row 1 across all 8 columns, label rows 3 to 5, and the shaded column
    /// header on row 6. Labels in column 6 sit beside the values that AddTotal and AddProjectInfo
    /// later put in column 7 of the same rows.
    /// </summary>
    void SetUpHeaderRows(Table table)
    {
        //title
        try
        {
            // A MergeRight of 7 spans columns 0 to 7, so the title is centered over the full
            // width.
            Cell titleCell = table.Rows[titleRow].Cells[0];
            titleCell.MergeRight = totalColumns - 1;
            Paragraph title = table.Rows[titleRow].Cells[0].AddParagraph("aa");
            title.Format.Font.Size = titleFontSize;
            title.Format.Font.Name = "NotoSansJP";
            title.Format.Font.Bold = true;
            title.Format.Alignment = ParagraphAlignment.Center;
            titleCell.Shading.Color = colorGray;
            //ヘッダー
            Paragraph headerSub = table.Rows[titleRow+2].Cells[0].AddParagraph("件名：");
            headerSub.Format.Font.Size = regularFontSize;
            headerSub.Format.Font.Name = "NotoSansJP";
            headerSub.Format.Font.Bold = true;
            headerSub.Format.Alignment = ParagraphAlignment.Left;
            // Column totalColumns - 2 is column 6, and AddProjectInfo puts the job number in
            // column 7 of this row.
            Paragraph headerJobNumber = table.Rows[titleRow+2].Cells[totalColumns-2].AddParagraph("案件番号：");
            headerJobNumber.Format.Font.Size = regularFontSize;
            headerJobNumber.Format.Font.Name = "NotoSansJP";
            headerJobNumber.Format.Font.Bold = true;
            // AddTotal puts the tax-excluded total in column 7 of this row (row 4) and the
            // tax-included total in column 7 of row 5.
            Paragraph estimateAmount = table.Rows[titleRow+3].Cells[0].AddParagraph("お見積り金額：");
            estimateAmount.Format.Font.Size = regularFontSize;
            estimateAmount.Format.Font.Name = "NotoSansJP";
            estimateAmount.Format.Font.Bold = true;
            Paragraph taxExcluded = table.Rows[titleRow+3].Cells[totalColumns-2].AddParagraph("（税別）");
            taxExcluded.Format.Font.Size = regularFontSize;
            taxExcluded.Format.Font.Name = "NotoSansJP";
            taxExcluded.Format.Font.Bold = true;
            Paragraph taxIncluded = table.Rows[titleRow + 4].Cells[totalColumns - 2].AddParagraph("（税込）");
            taxIncluded.Format.Font.Size = regularFontSize;
            taxIncluded.Format.Font.Name = "NotoSansJP";
            taxIncluded.Format.Font.Bold = true;

            //見出し
            //カラム:種別,部品名,単価,数量,単位,価格 
            Row headerRow = table.Rows[this.headerRow];
            // All 8 header cells are shaded, but only columns 4 to 7 get text, matching the
            // columns where AddDataTable writes price, quantity, unit and total.
            for (int i = 0; i < totalColumns; i++)
            {
                Cell headerCell = headerRow.Cells[i];
                headerCell.Shading.Color = colorGray;

                string headerText = "";
                switch (i)
                {
                    case 4: headerText = "単価"; break;
                    case 5: headerText = "数量"; break;
                    case 6: headerText = "単位"; break;
                    case 7: headerText = "価格"; break;
                }
                Paragraph headerParagraph = headerCell.AddParagraph(headerText);
                headerParagraph.Format.Font.Size = regularFontSize;
                headerParagraph.Format.Font.Name = "NotoSansJP";
            }
        }
        catch(Exception e)
        {
            // A failure is logged and the remaining sections are still built, so the PDF can come
            // out with part of the header missing.
            RhinoApp.WriteLine("SetUpHeader: " + e.Message);
        }
        

    }

    /// <summary>
    /// Writes one shaded row per type, then one row per item, starting at row 8. The remark box
    /// ends at remarkRow + 7 = 9 + rows + 7, so SetUpTable adds rows past 41 when there are more
    /// than 24 of them.
    /// </summary>
    void AddDataTable(Table table)
    {
        // Data starts at row 8, which leaves row 7 blank between the column header on row 6 and
        // the first type row.
        int currentDataRow = dataStartRow + 1;

        // Counts the type and item rows written so far, which makes it the offset from row 8 to
        // the next free row.
        int dataRowCount = 0;
        foreach(AlvoZo.Gaisan.TypeCostItem typeCostItem in _costToal.TypeCostItems)
        {
            //種別の行
            Cell typeCell = table.Rows[currentDataRow + dataRowCount].Cells[typeCol];
            // Type rows leave column 0 empty and merge columns 1 to 7 (MergeRight = 8 - 1 - 1 =
            // 6).
            typeCell.MergeRight = totalColumns - typeCol - 1;

            Paragraph typeParagraph = typeCell.AddParagraph(typeCostItem.TypeName);
            typeParagraph.Format.Font.Size = regularFontSize;
            typeParagraph.Format.Font.Name = "NotoSansJP";
            typeParagraph.Format.Alignment = ParagraphAlignment.Left;
            typeCell.Shading.Color = colorLightGray;

            dataRowCount++;
            //一個一個のアイテム
            foreach (AlvoZo.Gaisan.UnitCostItem unitCostItem in typeCostItem.UnitCostItems)
            {
                // Each item row shades and fills columns 1 to 7. Columns 1 and 3 get empty
                // paragraphs, and column 3 is the cell covered by the name merge.
                for(int col = 1; col < totalColumns; col++)
                {
                    Cell cell = table.Rows[currentDataRow + dataRowCount].Cells[col];
                    cell.Shading.Color = colorSuperLightGray;
                    ParagraphAlignment align = ParagraphAlignment.Left;
                    string paraStr = "";
                    switch (col)
                    {
                        case 2://部品名
                            // Merges the part name over columns 2 and 3.
                            cell.MergeRight = 1;
                            paraStr = unitCostItem.Name;
                            cell.VerticalAlignment = VerticalAlignment.Center;
                            align = ParagraphAlignment.Left;
                            break;
                        case 4://単価
                            // Unit price and quantity use plain ToString in the current culture,
                            // without the grouping that FormatWithCommas adds to the total.
                            paraStr = unitCostItem.UnitPrice.ToString();
                            align = ParagraphAlignment.Right;
                            break;
                        case 5://数量
                            paraStr = unitCostItem.Quantity.ToString();
                            align = ParagraphAlignment.Right;
                            break;
                        case 6://単位
                            paraStr = unitCostItem.Unit;
                            break;
                        case 7://価格
                            paraStr = FormatWithCommas( unitCostItem.Total);
                            align = ParagraphAlignment.Right;
                            break;
                    }
                    Paragraph para = cell.AddParagraph(paraStr);
                    para.Format.Font.Size = regularFontSize;
                    para.Format.Font.Name = "NotoSansJP";
                    para.Format.Alignment = align;
                }

                dataRowCount++;
            }
        }

        // Leaves one blank row after the last item. Example: two types with three items each give
        // 8 rows, at rows 8 to 15, so row 16 is blank and remarkRow is 17.
        remarkRow = currentDataRow + dataRowCount+1;
    }

    /// <summary>
    /// Writes both totals with a ￥ prefix into column 7: the tax-excluded total in row 4 and the
    /// tax-included total in row 5, beside the labels SetUpHeaderRows placed in column 6.
    /// </summary>
    void AddTotal(Table table )
    {
        _costToal.CalculateTotal();
        //税別
        Paragraph totalWithoutTaxCell = table.Rows[totalWithoutTaxRow].Cells[totalWithoutTaxColumn].AddParagraph("￥" + FormatWithCommas(_costToal.GetTotalWithoutTax()));
        totalWithoutTaxCell.Format.Font.Size = regularFontSize;
        totalWithoutTaxCell.Format.Font.Name = "NotoSansJP";
        totalWithoutTaxCell.Format.Alignment = ParagraphAlignment.Right;
        totalWithoutTaxCell.Format.Font.Bold = true;

        //税込
        Paragraph totalWithTaxCell = table.Rows[totalWithoutTaxRow+1].Cells[totalWithoutTaxColumn].AddParagraph("￥" + FormatWithCommas(_costToal.GetTotalWithTax()));
        totalWithTaxCell.Format.Font.Size = regularFontSize;
        totalWithTaxCell.Format.Font.Name = "NotoSansJP";
        totalWithTaxCell.Format.Alignment = ParagraphAlignment.Right;
        totalWithTaxCell.Format.Font.Bold = true;
    }

    /// <summary>
    /// Writes the project name in row 3, column 2, and the number in row 3, column 7, next to the
    /// labels in columns 0 and 6.
    /// </summary>
    void AddProjectInfo(Table table,Dictionary<string,string> parameters)
    {
        //名前や番号
        string projectName = "";
        // TryGetValue sets the out value to null when the key is missing, so the ?? fallback
        // covers both a missing key and a stored null.
        parameters.TryGetValue("AnkenName", out projectName);
        projectName = projectName ?? "TALTAZA";

        string projectNumber = "";
        parameters.TryGetValue("AnkenNumber", out projectNumber);
        projectNumber = projectNumber ?? "00001";

        Paragraph pName = table.Rows[projectNameRow].Cells[projectNameColumn].AddParagraph(projectName);
        pName.Format.Font.Size = regularFontSize;
        pName.Format.Font.Name = "NotoSansJP";
        pName.Format.Alignment = ParagraphAlignment.Left;
        pName.Format.Font.Bold = true;

        Paragraph pNumber = table.Rows[projectNameRow].Cells[projectNumberColumn].AddParagraph(projectNumber);
        pNumber.Format.Font.Size = regularFontSize;
        pNumber.Format.Font.Name = "NotoSansJP";
        pNumber.Format.Alignment = ParagraphAlignment.Right;
        pNumber.Format.Font.Bold = true;
    }

    /// <summary>
    /// Adds group separators and keeps at most two decimals, dropping trailing zeros. For example,
    /// 1234567.891 gives "1,234,567.89", 12.5 gives "12.5" and 0 gives "0". The separators follow
    /// the current culture.
    /// </summary>
    string FormatWithCommas(double value)
    {
        return value.ToString("#,0.##");
    }

    /// <summary>
    /// Builds the remarks block starting at remarkRow, so it depends on AddDataTable having set
    /// that field.
    /// </summary>
    void SetUpBottomRows(Table table)
    {
        //備考欄
        Cell remarkLabel = table.Rows[remarkRow].Cells[0];
        remarkLabel.MergeRight = totalColumns - 1;
        Paragraph tRemarkLabel = remarkLabel.AddParagraph("備考");
        tRemarkLabel.Format.Font.Size = regularFontSize;
        tRemarkLabel.Format.Font.Name = "NotoSansJP";
        tRemarkLabel.Format.Alignment = ParagraphAlignment.Left;

        // i runs from 1 to 6, filling rows remarkRow + 1 to remarkRow + 6, each merged across the
        // full width. The i = 6 row has no text and stays an empty line.
        for (int i = 1; i < totalColumns - 1; i++)
        {
            int rRow = remarkRow + i;

            Cell remarkCell = table.Rows[rRow].Cells[0];
            remarkCell.MergeRight = totalColumns - 1;
            string remarkLine = "";

            switch (i)
            {
                case 1: remarkLine = "・詳細設計により金額が変動する可能性があります"; break;
                case 2: remarkLine = "・仕上組立費には研磨と仮組立工程が含まれます。"; break;
                case 3: remarkLine = "・研磨は糸面加工としています。R加工の場合などは金額が変動する可能性があります"; break;
                case 4: remarkLine = "・輸送費は川崎〜＊＊での想定になります"; break;
                case 5: remarkLine = "・行政、消防との協議は含みません。"; break;
            }

            Paragraph remarkText = remarkCell.AddParagraph(remarkLine);
            remarkText.Format.Font.Size = regularFontSize;
            remarkText.Format.Font.Name = "NotoSansJP";
            remarkText.Format.Alignment = ParagraphAlignment.Left;
        }

        AddRemarkBorder(table);
    }

    /// <summary>
    /// Draws a 0.75 point outline around rows remarkRow + 1 to remarkRow + 7, which is the six text
    /// rows plus one more. It sets only the outer edge of each edge cell and leaves the inner edges
    /// as they are.
    /// </summary>
    void AddRemarkBorder(Table table)
    {
        int startRow = remarkRow + 1;
        int endRow = remarkRow + 7;
        int startCol = 0;
        int endCol = totalColumns - 1;
        double width = 0.75;//線の太さ

        //上辺
        for (int col = startCol; col <= endCol; col++)
        {
            table.Rows[startRow].Cells[col].Borders.Top.Width = width;
        }
        //下辺
        for (int col = startCol; col <= endCol; col++)
        {
            table.Rows[endRow].Cells[col].Borders.Bottom.Width = width;
        }

        //左辺
        for (int row = startRow; row <= endRow; row++)
        {
            table.Rows[row].Cells[startCol].Borders.Left.Width = width;
        }
        //右辺
        for (int row = startRow; row <= endRow; row++)
        {
            table.Rows[row].Cells[endCol].Borders.Right.Width = width;
        }      
    }

    // A4 dimensions with margins in cm
    private int totalColumns = 8;
    /// <summary>
    /// At least 41 rows; SetUpTable adds more so that remarkRow + 7 stays inside the table.
    /// </summary>
    private int totalRows = 41;
    /// <summary>
    /// Data rows begin at dataStartRow + 1, and SetUpTable also uses this value in its row-count
    /// formula.
    /// </summary>
    private int dataStartRow = 7;
    private int dataEndRow = 30;
    private int projectNameRow = 3;
    private int projectNameColumn = 2;
    private int projectNumberColumn = 7;
    private int typeCol = 1;
    private int nameCol = 2;
    private int unitPriceCol = 3;
    private int quantityCol = 4;
    private int unitCol = 5;
    private int totalPriceCol = 6;
    private int titleRow = 1;
    private int headerRow = 6;
    /// <summary>
    /// Holds this value only until AddDataTable overwrites it with the row after the blank row that
    /// follows the data.
    /// </summary>
    private int remarkRow = 30;
    private int totalWithoutTaxRow = 4;
    private int totalWithoutTaxColumn = 7;
    /// <summary>
    /// CreateCostPDF replaces this with the computed 2.125 cm before any column is added.
    /// </summary>
    private double columnWidth { get; set; } = 3.5;
    /// <summary>
    /// 41 rows of 0.6 cm take 24.6 cm, which fits in the 25.7 cm left by 2 cm margins on A4's 29.7
    /// cm height.
    /// </summary>
    private double rowHeight { get; set; } = 0.6;
    private double a4Width = 21.0; // A4 width in cm
    private double marginValue = 2;

    private double regularFontSize = 9;
    private double titleFontSize = 12;

    private Color colorWhite = Colors.White;
    /// <summary>
    /// Shading darkens up the hierarchy: 253 for item rows, 240 for type rows, and 215 for the
    /// title and column header.
    /// </summary>
    private Color colorSuperLightGray = new Color(253, 253, 253);
    private Color colorLightGray = new Color(240, 240, 240);
    private Color colorGray = new Color(215, 215, 215);
}

//フォント読み込み
public class JapaneseFontResolver : IFontResolver
{
    // フォントデータをキャッシュ
    private static readonly byte[] FontDataRegular;
    private static readonly byte[] FontDataBold;

    /// <summary>
    /// This is the family name that every paragraph in CreatePDFDocument sets and that
    /// ResolveTypeface matches.
    /// </summary>
    public string DefaultFontName => "NotoSansJP";

    /// <summary>
    /// Runs once per process, before the first use of the type, and reads both embedded TTF
    /// resources into memory. If the regular resource is missing, the early return also skips the
    /// bold one, leaving both arrays null. A missing bold resource leaves only FontDataBold null.
    /// </summary>
    static JapaneseFontResolver()
    {
        // レギュラーフォントの読み込み
        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AlvoZo.Resources.Embedded.font.NotoSansJP-Medium.ttf"))
        {
            if (stream == null)
            {
                return;
            }
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                FontDataRegular = memoryStream.ToArray();
            }
        }

        // ボールドフォントの読み込み
        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AlvoZo.Resources.Embedded.font.NotoSansJP-Bold.ttf"))
        {
            if (stream != null)
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    FontDataBold = memoryStream.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// The face names are the ones ResolveTypeface hands out: "NotoSansJP#" for regular and
    /// "NotoSansJP#b" for bold. Any other face name gets the regular data.
    /// </summary>
    public byte[] GetFont(string faceName)
    {
        // パフォーマンス向上のためキャッシュを返す
        switch (faceName)
        {
            case "NotoSansJP#":
                return FontDataRegular;
            case "NotoSansJP#b":
                return FontDataBold;
            default:
                // デフォルトフォントを返す（例: レギュラー）
                return FontDataRegular;
        }
    }
    /// <summary>
    /// Italic is ignored for NotoSansJP. Other families go to the platform resolver, and to the
    /// regular NotoSansJP face when it finds none.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // The family match ignores case, so "notosansjp" also resolves to the embedded faces.
        if (familyName.Equals("NotoSansJP", StringComparison.OrdinalIgnoreCase))
        {
            return isBold
                ? new FontResolverInfo("NotoSansJP#b")
                : new FontResolverInfo("NotoSansJP#");
        }

        return PlatformFontResolver.ResolveTypeface(familyName, isBold, isItalic) ?? new FontResolverInfo("NotoSansJP#");
    }
}
