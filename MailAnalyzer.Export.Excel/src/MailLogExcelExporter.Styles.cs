/*
 * Adds cell formats to the workbook stylesheet on demand and returns their indexes. Callers hold a
 * cache so that each format is appended once per cache. The formats are a coloured, wrapped one
 * per finding category, a plain wrapped one, and a date-time one that reuses a matching number
 * format and cell format if the stylesheet already has them. A style index is the cell format's
 * position in CellFormats, so formats are only appended and earlier indexes stay valid. The file
 * also sets a column width unless an entry already covers that column. It finds or creates the
 * recipient analysis sheet and reports why an existing one cannot be used.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
{
    /// <summary>
    /// Builds one font, one solid fill and one cell format for a category on its first request and
    /// stores the cell format's index in the cache. A later call for the same category returns that
    /// index without touching the stylesheet, so the cache must live as long as the stylesheet it
    /// indexes.
    /// </summary>
    private static uint GetOrCreateCategoryFillStyleIndex(
        WorkbookStylesPart stylesPart,
        FindingCategory category,
        Dictionary<FindingCategory, uint> cache)
    {
        if (cache.TryGetValue(category, out var cached))
        {
            return cached;
        }

        var stylesheet = stylesPart.Stylesheet;

        stylesheet.Fonts ??= new Fonts(new Font());
        // A new Fills list starts with the None and Gray125 patterns because SpreadsheetML
        // reserves fill ids 0 and 1 for them, so custom fills begin at id 2.
        stylesheet.Fills ??= new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
        stylesheet.Borders ??= new Borders(new Border());
        stylesheet.CellFormats ??= new CellFormats(new CellFormat());

        var fillHex = CategoryFillHexColors[category];
        var fontHex = CategoryFontHexColors[category];

        // Rgb is ARGB, so the FF prefix makes the colour fully opaque ahead of the six-digit hex
        // value.
        var newFont = new Font(new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = $"FF{fontHex}" });
        stylesheet.Fonts.AppendChild(newFont);
        // The new font was appended last, so its id is the element count minus one, and the Count
        // attribute is then set to match.
        var fontId = (uint)stylesheet.Fonts.Elements<Font>().Count() - 1;
        stylesheet.Fonts.Count = (uint)stylesheet.Fonts.Elements<Font>().Count();

        var newFill = new Fill(
            new PatternFill(
                new ForegroundColor { Rgb = $"FF{fillHex}" },
                new BackgroundColor { Indexed = 64U })
            {
                PatternType = PatternValues.Solid
            });
        stylesheet.Fills.AppendChild(newFill);
        var fillId = (uint)stylesheet.Fills.Elements<Fill>().Count() - 1;
        stylesheet.Fills.Count = (uint)stylesheet.Fills.Elements<Fill>().Count();

        // Border 0 and number format 0 keep this format otherwise plain, and its wrap and top
        // alignment match the plain wrapped format.
        var cellFormat = new CellFormat
        {
            FontId = fontId,
            FillId = fillId,
            BorderId = 0U,
            NumberFormatId = 0U,
            ApplyFont = true,
            ApplyFill = true,
            ApplyAlignment = true,
            Alignment = new Alignment
            {
                WrapText = true,
                Vertical = VerticalAlignmentValues.Top
            }
        };
        stylesheet.CellFormats.AppendChild(cellFormat);
        var styleIndex = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count() - 1;
        stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count();

        cache[category] = styleIndex;
        return styleIndex;
    }

    // 折り返し(WrapText)・上揃えのシンプルなCellFormatを取得/作成
    private static uint GetOrCreateWrapTextStyleIndex(WorkbookStylesPart stylesPart, ref uint? cache)
    {
        // Unlike the date-time method, this one does not search for an equal existing format, so
        // every call with an empty cache appends a new one.
        if (cache.HasValue)
        {
            return cache.Value;
        }

        var stylesheet = stylesPart.Stylesheet;
        stylesheet.CellFormats ??= new CellFormats(new CellFormat());

        // Font, fill and border 0 are the stylesheet defaults, so only the alignment sets this
        // format apart from index 0.
        var newCellFormat = new CellFormat
        {
            FontId = 0U,
            FillId = 0U,
            BorderId = 0U,
            NumberFormatId = 0U,
            ApplyAlignment = true,
            Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top }
        };
        stylesheet.CellFormats.AppendChild(newCellFormat);
        var newStyleIndex = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count() - 1;
        stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count();

        cache = newStyleIndex;
        return newStyleIndex;
    }

    // 「yyyy/mm/dd hh:mm」表示用のCellFormatを取得/作成する。
    private static uint GetOrCreateDateTimeStyleIndex(WorkbookStylesPart stylesPart, ref uint? cache)
    {
        if (cache.HasValue)
        {
            return cache.Value;
        }

        var stylesheet = stylesPart.Stylesheet;
        stylesheet.NumberingFormats ??= new NumberingFormats();

        // 既存の番号書式に「yyyy/mm/dd hh:mm」があれば重複登録せず再利用する。
        const string formatCode = "yyyy/mm/dd hh:mm";
        // Matching is by format code text only. If the matching entry has no NumberFormatId, the
        // result is null and a new format is added below.
        var existingFormatId =
            stylesheet.NumberingFormats.Elements<NumberingFormat>()
                .FirstOrDefault(f => f.FormatCode?.Value == formatCode)?.NumberFormatId?.Value;

        uint numberFormatId;
        if (existingFormatId.HasValue)
        {
            numberFormatId = existingFormatId.Value;
        }
        else
        {
            var existingIds = stylesheet.NumberingFormats.Elements<NumberingFormat>()
                .Select(f => f.NumberFormatId?.Value ?? 0U);
            // Ids below 164 are reserved for built-in formats. With no custom formats the result
            // is 163 + 1 = 164, and ids {164, 170} give 171. An entry without an id counts as 0,
            // and a highest id of 5 still yields 164 through Math.Max.
            numberFormatId = Math.Max(164U, existingIds.DefaultIfEmpty(163U).Max() + 1U);
            stylesheet.NumberingFormats.AppendChild(new NumberingFormat
            {
                NumberFormatId = numberFormatId,
                FormatCode = formatCode
            });
            stylesheet.NumberingFormats.Count = (uint)stylesheet.NumberingFormats.Elements<NumberingFormat>().Count();
        }

        if (stylesheet.CellFormats == null)
        {
            stylesheet.CellFormats = new CellFormats(new CellFormat());
        }

        // A cell format is reused only if it pairs this number format with the default font, fill
        // and border and has ApplyNumberFormat set. Its position in the list is its style index.
        var existing = stylesheet.CellFormats.Elements<CellFormat>()
            .Select((cf, idx) => (cf, idx))
            .FirstOrDefault(x => x.cf.NumberFormatId?.Value == numberFormatId &&
                                 (x.cf.FontId?.Value ?? 0U) == 0U &&
                                 (x.cf.FillId?.Value ?? 0U) == 0U &&
                                 (x.cf.BorderId?.Value ?? 0U) == 0U &&
                                 x.cf.ApplyNumberFormat?.Value == true);

        uint styleIndex;
        // FirstOrDefault on a value tuple yields (null, 0) when nothing matches, so a null cf
        // marks the miss, since idx 0 is also a real position.
        if (existing.cf != null)
        {
            styleIndex = (uint)existing.idx;
        }
        else
        {
            stylesheet.CellFormats.AppendChild(new CellFormat
            {
                NumberFormatId = numberFormatId,
                FontId = 0U,
                FillId = 0U,
                BorderId = 0U,
                ApplyNumberFormat = true
            });
            styleIndex = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count() - 1;
            stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count();
        }

        cache = styleIndex;
        return styleIndex;
    }

    // Columnsの追加位置はOpenXML的な順序制約を満たすよう挿入位置を指定する
    private static void SetColumnWidthIfUnset(Worksheet worksheet, uint columnIndex, double width)
    {
        // Column Min and Max are 1-based column numbers.
        var columns = worksheet.Elements<Columns>().FirstOrDefault();
        if (columns == null)
        {
            columns = new Columns();
            var sheetData = worksheet.GetFirstChild<SheetData>();
            if (sheetData != null)
            {
                worksheet.InsertBefore(columns, sheetData);
            }
            else
            {
                worksheet.AppendChild(columns);
            }
        }

        // A column entry whose Min..Max span already covers the index keeps its width, and no
        // second, overlapping entry is added.
        if (columns.Elements<Column>().Any(c => c.Min != null && c.Max != null && c.Min.Value <= columnIndex && c.Max.Value >= columnIndex))
        {
            return;
        }

        // Example: an entry with Min=2 and Max=5 covers column 3, so a call for 3 returns early. A
        // call for 6 appends Min=6, Max=6, with CustomWidth marking the width as set by hand.
        columns.AppendChild(new Column
        {
            Min = columnIndex,
            Max = columnIndex,
            Width = width,
            CustomWidth = true
        });
    }

    /// <summary>
    /// Returns Ready with the worksheet part and sheet data, or a failure outcome with a message,
    /// in which case both parts are null.
    /// </summary>
    private static (RecipientSheetOutcome Outcome, WorksheetPart WorksheetPart, SheetData SheetData, string ErrorMessage) GetOrCreateRecipientAnalysisSheetData(
        WorkbookPart workbookPart,
        SharedStringTablePart sharedStrings)
    {
        // The sheet is found by name alone, taking the first match. A null Workbook also ends up
        // here and leads to creating a new sheet.
        var sheet = workbookPart.Workbook?.Descendants<Sheet>()
            .FirstOrDefault(s => s.Name?.Value == RecipientAnalysisSheetName);

        if (sheet == null)
        {
            var (createdPart, createdSheetData) = CreateRecipientAnalysisSheet(workbookPart);
            return (RecipientSheetOutcome.Ready, createdPart, createdSheetData, null);
        }

        // Covers a sheet entry with no relationship id and one whose id points to a part that is
        // not a worksheet.
        if (sheet.Id?.Value == null || workbookPart.GetPartById(sheet.Id.Value) is not WorksheetPart worksheetPart)
        {
            return (RecipientSheetOutcome.StructureError, null, null, "シート「宛先分析データ」を読み取れませんでした。");
        }

        var sheetData = worksheetPart.Worksheet?.GetFirstChild<SheetData>();
        if (sheetData == null)
        {
            return (RecipientSheetOutcome.StructureError, null, null, "シート「宛先分析データ」の構造を読み取れませんでした。");
        }

        // A non-null result is the verifier's own message, passed through unchanged as the error.
        var headerError = VerifyRecipientAnalysisHeader(sheetData, sharedStrings);
        if (headerError != null)
        {
            return (RecipientSheetOutcome.HeaderMismatch, null, null, headerError);
        }

        return (RecipientSheetOutcome.Ready, worksheetPart, sheetData, null);
    }
}
