/*
 * Builds a per-recipient summary worksheet from a sheet that has one row per message and
 * recipient. CreateRecipientSummarySheet adds an empty worksheet with column widths and a coloured
 * header row, then registers it in the workbook. CreateHeaderFillStyleIndex appends a new font,
 * fill and cell format to the shared stylesheet for each coloured header.
 * WriteRecipientSummarySheet removes old data rows and calls ComputeRecipientSummary, which groups
 * source rows by the address in column C. It then writes one row per recipient in first-seen
 * order, reusing a date style index cached through the caller's ref parameter.
 */
using System.Globalization;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Column = DocumentFormat.OpenXml.Spreadsheet.Column;
using Columns = DocumentFormat.OpenXml.Spreadsheet.Columns;
using Worksheet = DocumentFormat.OpenXml.Spreadsheet.Worksheet;

namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
{
    /// <summary>
    /// 「宛先別集計」シートを新規に追加し、見出し行・列幅・見出し色を設定する。
    /// </summary>
    private static (WorksheetPart WorksheetPart, SheetData SheetData) CreateRecipientSummarySheet(WorkbookPart workbookPart, WorkbookStylesPart stylesPart)
    {
        // The part gets a relationship id here, and the Sheet entry below links to the worksheet
        // through that id.
        WorksheetPart newWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        SheetData sheetData = new();

        SheetViews sheetViews = new(
            new SheetView { WorkbookViewId = 0U }
        );
        SheetFormatProperties sheetFormatProperties = new() { DefaultRowHeight = 15 };
        // Each Column covers the range Min..Max, so columns 3 to 5 share one entry; together the
        // entries give widths for columns A through J.
        Columns columns = new(
            new Column { Min = 1, Max = 1, Width = 28, CustomWidth = true },
            new Column { Min = 2, Max = 2, Width = 12, CustomWidth = true },
            new Column { Min = 3, Max = 5, Width = 14, CustomWidth = true },
            new Column { Min = 6, Max = 6, Width = 14, CustomWidth = true },
            new Column { Min = 7, Max = 7, Width = 14, CustomWidth = true },
            new Column { Min = 8, Max = 8, Width = 20, CustomWidth = true },
            new Column { Min = 9, Max = 9, Width = 14, CustomWidth = true },
            new Column { Min = 10, Max = 10, Width = 18, CustomWidth = true });

        // Children are passed as sheetViews, sheetFormatPr, cols and then sheetData, which is the
        // element order the SpreadsheetML schema requires.
        newWorksheetPart.Worksheet = new Worksheet(
            sheetViews,
            sheetFormatProperties,
            columns,
            sheetData);

        // 見出し行 A1:J1。
        Row headerRow = new() { RowIndex = 1 };
        // Header cells store their text directly with the String data type, so they need no shared
        // string table entry.
        foreach ((string column, string header) in RecipientSummaryColumns)
        {
            Cell cell = new()
            {
                CellReference = $"{column}1",
                DataType = CellValues.String,
                CellValue = new CellValue(header),
            };
            headerRow.AppendChild(cell);
        }
        sheetData.AppendChild(headerRow);

        // 見出しセルに背景色・太字を付ける。
        foreach ((string letter, (string fill, string font)) in AttentionLevelHeaderColors)
        {
            // First throws if no header cell starts with the letter, so every letter in
            // AttentionLevelHeaderColors must also appear in RecipientSummaryColumns.
            Cell cell = headerRow.Elements<Cell>().First(c => c.CellReference?.Value is { } r && r.StartsWith(letter, StringComparison.Ordinal));
            // Each header gets its own new font, fill and format, and nothing is reused, so the
            // stylesheet grows with every sheet created.
            cell.StyleIndex = CreateHeaderFillStyleIndex(stylesPart, fill, font);
        }

        // 既存シート一覧と衝突しない sheetId を採番。
        Sheets? sheets = workbookPart.Workbook.GetFirstChild<Sheets>();
        if (sheets is null)
        {
            sheets = workbookPart.Workbook.AppendChild(new Sheets());
        }
        // Missing ids count as 0 and an empty list gives 0, so the first sheet gets id 1; existing
        // ids 1, 2 and 5 give 6.
        uint nextSheetId = (sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0U).DefaultIfEmpty(0U).Max()) + 1;
        Sheet newSheet = new()
        {
            Id = workbookPart.GetIdOfPart(newWorksheetPart),
            SheetId = nextSheetId,
            Name = RecipientSummarySheetName,
        };
        sheets.AppendChild(newSheet);

        return (newWorksheetPart, sheetData);
    }

    private static uint CreateHeaderFillStyleIndex(
        WorkbookStylesPart stylesPart,
        string fillHex,
        string fontHex)
    {
        Stylesheet stylesheet = stylesPart.Stylesheet;

        // フォント（太字 + 指定色）
        if (stylesheet.Fonts is null)
        {
            // The placeholder default font takes index 0, so the header font appended below gets
            // index 1 or higher.
            stylesheet.Fonts = new Fonts(new Font());
        }
        Font headerFont = new(
            new Bold(),
            new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FF" + fontHex });
        stylesheet.Fonts.AppendChild(headerFont);
        // The font was just appended at the end, so its index is the element count minus one.
        uint fontId = (uint)stylesheet.Fonts.Elements<Font>().Count() - 1;
        // The count attribute is updated after every append so it matches the number of child
        // elements.
        stylesheet.Fonts.Count = (uint)stylesheet.Fonts.Elements<Font>().Count();

        // 塗りつぶし
        if (stylesheet.Fills is null)
        {
            // The first two fill slots hold the None and Gray125 patterns that spreadsheet
            // applications expect, so custom fills start at index 2.
            stylesheet.Fills = new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
        }
        // A solid pattern shows its foreground colour, so fillHex sets the visible background of
        // the cell.
        Fill headerFill = new(
            new PatternFill(
                new ForegroundColor { Rgb = "FF" + fillHex },
                new BackgroundColor { Indexed = 64 })
            { PatternType = PatternValues.Solid });
        stylesheet.Fills.AppendChild(headerFill);
        uint fillId = (uint)stylesheet.Fills.Elements<Fill>().Count() - 1;
        stylesheet.Fills.Count = (uint)stylesheet.Fills.Elements<Fill>().Count();

        // CellFormats に新規エントリを追記し、その index を返す
        if (stylesheet.CellFormats is null)
        {
            // A default format sits at index 0, so cells without a StyleIndex keep plain
            // formatting.
            stylesheet.CellFormats = new CellFormats(new CellFormat());
        }
        CellFormat cellFormat = new()
        {
            FontId = fontId,
            FillId = fillId,
            BorderId = 0,
            NumberFormatId = 0,
            ApplyFont = true,
            ApplyFill = true,
        };
        stylesheet.CellFormats.AppendChild(cellFormat);
        // This index is the value a cell's StyleIndex points to.
        int styleIndex = stylesheet.CellFormats.Elements<CellFormat>().Count() - 1;
        stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count();

        return (uint)styleIndex;
    }

    /// <summary>
    /// 指定した行番号以降のデータ行をすべて削除する（再出力時の上書きを安全にするため）。
    /// </summary>
    private static void ClearDataRows(SheetData sheetData, int firstDataRowIndex)
    {
        // Rows are collected into a list before removal so the element collection is not changed
        // while it is being enumerated. When RowIndex is null, the comparison is false and the row
        // is kept.
        List<Row> rows = sheetData.Elements<Row>().Where(r => r.RowIndex?.Value >= firstDataRowIndex).ToList();
        foreach (Row row in rows)
        {
            row.Remove();
        }
    }

    /// <summary>
    /// シート 2 の行（行番号 2 以降）から宛先アドレス列（C 列）で group by 集計を行い、
    /// 宛先の初出順に集計行を返す。最新受信日時は B 列のシリアル値から取る。
    /// </summary>
    private static List<RecipientSummaryAggregate> ComputeRecipientSummary(
        SheetData recipientSheetData,
        SharedStringTablePart? sharedStrings)
    {
        // keyOrder keeps the order in which addresses are first seen, and the result follows this
        // order instead of the dictionary's order.
        List<string> keyOrder = [];
        // The comparison is ordinal, so "A@x" and "a@x" form separate groups.
        Dictionary<string, RecipientSummaryAggregate> aggregates = new(StringComparer.Ordinal);

        // The category display labels are looked up once here, not on every row.
        string impersonationLabel = FindingCategoryClassifier.DisplayLabel(FindingCategory.Impersonation);
        string authenticationLabel = FindingCategoryClassifier.DisplayLabel(FindingCategory.Authentication);
        string becLabel = FindingCategoryClassifier.DisplayLabel(FindingCategory.Bec);
        string urlLabel = FindingCategoryClassifier.DisplayLabel(FindingCategory.Url);

        foreach (Row row in recipientSheetData.Elements<Row>())
        {
            // This skips the header row and any row without a row number.
            if (row.RowIndex is null || row.RowIndex.Value < 2U)
            {
                continue;
            }
            uint rowIndex = row.RowIndex.Value;

            // A cell is found only by its exact reference, such as "C5"; a cell with no
            // CellReference is treated as absent.
            Cell? FindCell(string column) =>
                row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == $"{column}{rowIndex}");

            string? toText = GetCellText(FindCell("C"), sharedStrings)?.Trim();
            // An empty or whitespace-only address goes into a single UnknownRecipientLabel group.
            string key = string.IsNullOrEmpty(toText) ? UnknownRecipientLabel : toText;
            if (!aggregates.TryGetValue(key, out RecipientSummaryAggregate? existing))
            {
                existing = new RecipientSummaryAggregate(key, 0, 0, 0, 0, 0, 0, 0, 0, null);
                keyOrder.Add(key);
            }
            // The aggregate is rebuilt for every row, with each field set to its previous value
            // plus this row's increment.
            int total = existing.Total + 1;
            string? attentionText = GetCellText(FindCell("H"), sharedStrings);
            // Attention text that matches none of the three display values adds only to Total.
            int caution = existing.Caution + (attentionText == MapAttentionLevelDisplay(AttentionLevel.Caution) ? 1 : 0);
            int warning = existing.Warning + (attentionText == MapAttentionLevelDisplay(AttentionLevel.Warning) ? 1 : 0);
            int highWarning = existing.HighWarning + (attentionText == MapAttentionLevelDisplay(AttentionLevel.HighWarning) ? 1 : 0);
            string? categoryText = GetCellText(FindCell("K"), sharedStrings);
            // The split uses ", " exactly, so "X, Y" gives ["X", "Y"]. Each category counts at
            // most once per row, and only when a label matches exactly.
            string[] labelParts = string.IsNullOrEmpty(categoryText)
                ? []
                : categoryText.Split(", ", StringSplitOptions.RemoveEmptyEntries);
            int impersonation = existing.Impersonation + (labelParts.Contains(impersonationLabel) ? 1 : 0);
            int authentication = existing.Authentication + (labelParts.Contains(authenticationLabel) ? 1 : 0);
            int bec = existing.Bec + (labelParts.Contains(becLabel) ? 1 : 0);
            int url = existing.Url + (labelParts.Contains(urlLabel) ? 1 : 0);
            double? lastReceivedOaDate = existing.LastReceivedOaDate;
            // Column B is read as its raw stored value and parsed with the invariant culture, so
            // "45000.5" parses in any locale. A value that is missing or cannot be parsed keeps
            // the previous maximum.
            string? receivedText = FindCell("B")?.CellValue?.InnerText;
            if (receivedText is not null
                && double.TryParse(receivedText, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial))
            {
                // Keeping the largest serial number keeps the latest received time; for example,
                // 45000.5 replaces 45000.25.
                if (!lastReceivedOaDate.HasValue || serial > lastReceivedOaDate.Value)
                {
                    lastReceivedOaDate = serial;
                }
            }
            aggregates[key] = new RecipientSummaryAggregate(
                key,
                total,
                caution,
                warning,
                highWarning,
                impersonation,
                authentication,
                bec,
                url,
                lastReceivedOaDate);
        }

        return keyOrder.Select(key => aggregates[key]).ToList();
    }

    private static void WriteRecipientSummarySheet(
        SheetData summarySheetData,
        SheetData recipientSheetData,
        SharedStringTablePart? sharedStrings,
        WorkbookStylesPart stylesPart,
        ref uint? dateStyleCache)
    {
        // Clearing first means that when this run has fewer recipients than the last one, no stale
        // rows remain below the new data.
        ClearDataRows(summarySheetData, firstDataRowIndex: 2);

        List<RecipientSummaryAggregate> aggregated = ComputeRecipientSummary(recipientSheetData, sharedStrings);

        // Passing the cache by ref lets the date style be created on the first call and reused on
        // later calls.
        uint dateStyleIndex = GetOrCreateDateTimeStyleIndex(stylesPart, ref dateStyleCache);

        // Data starts at row 2, directly below the header row written in row 1.
        int rowCursor = 2;
        foreach (RecipientSummaryAggregate aggregate in aggregated)
        {
            Row row = GetOrCreateRow(summarySheetData, rowCursor);
            SetTextOrClear(row, $"A{rowCursor}", aggregate.ToAddress);
            SetNumberOrClear(row, $"B{rowCursor}", aggregate.Total);
            SetNumberOrClear(row, $"C{rowCursor}", aggregate.Caution);
            SetNumberOrClear(row, $"D{rowCursor}", aggregate.Warning);
            SetNumberOrClear(row, $"E{rowCursor}", aggregate.HighWarning);
            SetNumberOrClear(row, $"F{rowCursor}", aggregate.Impersonation);
            SetNumberOrClear(row, $"G{rowCursor}", aggregate.Authentication);
            SetNumberOrClear(row, $"H{rowCursor}", aggregate.Bec);
            SetNumberOrClear(row, $"I{rowCursor}", aggregate.Url);
            // The OLE Automation serial is turned back into a DateTime with a zero offset; a
            // recipient with no parsed date has cell J cleared.
            SetDateOrClear(
                row,
                $"J{rowCursor}",
                aggregate.LastReceivedOaDate is double oa
                    ? new DateTimeOffset(DateTime.FromOADate(oa), TimeSpan.Zero)
                    : null,
                dateStyleIndex);
            rowCursor++;
        }
    }
}
