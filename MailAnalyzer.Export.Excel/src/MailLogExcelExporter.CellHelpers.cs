/*
 * Helpers for the Excel exporter that turn analysis results into cell text and write values into
 * SpreadsheetML rows. They also find or add the styles those cells need. Each value writer either
 * writes the value or clears the cell when the value is null or empty. The style helpers read and
 * extend the workbook's stylesheet, reusing an existing number format or cell format when one
 * matches before appending a new one. CreateReceivedRecordStyleIndex reads the stylesheet without
 * a null check, so EnsureStylesPart must run first. Caching of the created style indexes lives
 * with the caller, as a dictionary or a ref variable, so repeated cells don't grow the stylesheet.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
{
    /// <summary>
    /// Joins the titles of every finding above Info severity with " / ", in input order; returns
    /// null when no such finding exists, so the caller gets no text rather than an empty string.
    /// </summary>
    private static string? SummarizeFindings(IReadOnlyList<AnalysisFinding> findings)
    {
        var highlights = findings
            .Where(f => f.Severity != FindingSeverity.Info)
            .Select(f => f.Title)
            .ToList();

        return highlights.Count > 0 ? string.Join(" / ", highlights) : null;
    }

    private static string BuildStatusLabel(MailAnalysisStatus status)
    {
        // Maps each known status to a fixed display label; any value not listed falls through to a
        // generic label instead of throwing.
        return status switch
        {
            MailAnalysisStatus.Success => "解析完了",
            MailAnalysisStatus.PartialSuccess => "一部解析制限あり",
            MailAnalysisStatus.InputParseFailed => "解析できませんでした",
            MailAnalysisStatus.UnsupportedFormat => "対応していない形式です",
            MailAnalysisStatus.InternalError => "内部エラー",
            MailAnalysisStatus.FileNotFound => "ファイルが見つかりません",
            _ => "不明な状態"
        };
    }

    private static string? BuildEvidenceSource(BatchAnalysisItem item)
    {
        // Only the file name part of the path is kept; a path ending in a separator yields an
        // empty name, which becomes null.
        var fileName = Path.GetFileName(item.FilePath);
        return string.IsNullOrEmpty(fileName) ? null : fileName;
    }

    // --- Cell / Row helpers ---

    private static Row GetOrCreateRow(SheetData sheetData, int rowIndex)
    {
        // Row lookup and insertion point are both linear scans over the sheet's rows.
        var existing = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == (uint)rowIndex);
        if (existing is not null)
            return existing;

        var newRow = new Row { RowIndex = (uint)rowIndex };

        // Inserting before the first higher-indexed row keeps rows in ascending RowIndex order,
        // which SpreadsheetML requires; for rows 2 and 5 present, asking for 3 places it between
        // them.
        var nextRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value > (uint)rowIndex);
        if (nextRow is null)
            sheetData.AppendChild(newRow);
        else
            sheetData.InsertBefore(newRow, nextRow);

        return newRow;
    }

    private static void SetDateOrClear(Row row, string cellRef, DateTimeOffset? date)
    {
        if (date is null)
        {
            ClearCell(row, cellRef);
            return;
        }

        // Uses the clock time held in the DateTimeOffset and drops the offset, so the cell shows
        // the time as recorded. The "R" format writes the OLE Automation serial without losing
        // precision.
        var oaDate = date.Value.DateTime.ToOADate();
        SetCellValue(row, cellRef,
            oaDate.ToString("R", CultureInfo.InvariantCulture),
            CellValues.Number);
    }

    private static void SetDateOrClear(Row row, string cellRef, DateTimeOffset? date, uint? styleIndex)
    {
        if (date is null)
        {
            ClearCell(row, cellRef);
            return;
        }

        // The value is written first so that the cell with this reference can then be looked up
        // and restyled; a null style leaves whatever style the cell already had.
        SetDateOrClear(row, cellRef, date);
        if (styleIndex is not null)
            row.Elements<Cell>().First(c => c.CellReference?.Value == cellRef).StyleIndex = styleIndex;
    }

    private static void SetMailLogDateOrClear(
        Row row,
        string cellRef,
        DateTimeOffset? date,
        WorkbookStylesPart stylesPart,
        ref uint? dateStyleCache)
    {
        // The existing style is read before writing, so a template cell already formatted as a
        // date or time keeps its own format.
        var existingStyleIndex = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == cellRef)?.StyleIndex?.Value;
        var hasDateTimeFormat = existingStyleIndex is not null && HasDateTimeNumberFormat(stylesPart, existingStyleIndex.Value);

        SetDateOrClear(row, cellRef, date);
        if (date is null || hasDateTimeFormat)
            return;

        // The ref cache lets GetOrCreateDateTimeStyleIndex keep the index in the caller's
        // variable, so later cells reuse it.
        var styleIndex = GetOrCreateDateTimeStyleIndex(stylesPart, ref dateStyleCache);
        var cell = row.Elements<Cell>().First(c => c.CellReference?.Value == cellRef);
        cell.StyleIndex = styleIndex;
    }

    private static void ApplyReceivedRecordStyle(Row row, string cellRef, WorkbookStylesPart stylesPart, Dictionary<uint, uint> cache)
    {
        var cell = row.Elements<Cell>().First(c => c.CellReference?.Value == cellRef);
        // A cell without a style counts as style 0. The cache is keyed by that base style, so each
        // distinct base style produces at most one derived record style.
        var baseStyleIndex = cell.StyleIndex?.Value ?? 0;
        if (!cache.TryGetValue(baseStyleIndex, out var styleIndex))
        {
            styleIndex = CreateReceivedRecordStyleIndex(stylesPart, baseStyleIndex);
            cache[baseStyleIndex] = styleIndex;
        }

        cell.StyleIndex = styleIndex;
    }

    private static uint CreateReceivedRecordStyleIndex(WorkbookStylesPart stylesPart, uint baseStyleIndex)
    {
        var stylesheet = stylesPart.Stylesheet;
        stylesheet.NumberingFormats ??= new NumberingFormats();

        var existingNumberFormatId = stylesheet.NumberingFormats.Elements<NumberingFormat>()
            .FirstOrDefault(f => f.FormatCode?.Value == ReceivedRecordFormatCode)?.NumberFormatId?.Value;
        uint numberFormatId;
        if (existingNumberFormatId is not null)
        {
            numberFormatId = existingNumberFormatId.Value;
        }
        else
        {
            // With no custom formats, DefaultIfEmpty(163) makes the new id 164, the first custom
            // id. With ids 164 and 170 present, the new id is 171.
            var usedNumberFormatIds = stylesheet.NumberingFormats.Elements<NumberingFormat>()
                .Select(f => f.NumberFormatId?.Value ?? 0)
                .DefaultIfEmpty(163u)
                .Max();
            numberFormatId = Math.Max(164u, usedNumberFormatIds + 1u);
            stylesheet.NumberingFormats.AppendChild(new NumberingFormat
            {
                NumberFormatId = numberFormatId,
                FormatCode = ReceivedRecordFormatCode
            });
            // Count is recomputed from the children so the attribute matches after the append.
            stylesheet.NumberingFormats.Count = (uint)stylesheet.NumberingFormats.Elements<NumberingFormat>().Count();
        }

        stylesheet.CellFormats ??= new CellFormats(new CellFormat());
        var cellFormats = stylesheet.CellFormats.Elements<CellFormat>().ToList();
        // The base format is deep-cloned so its font, fill and border are kept while only the
        // number format changes. An out-of-range base index starts from an empty format.
        var candidate = baseStyleIndex < cellFormats.Count
            ? (CellFormat)cellFormats[(int)baseStyleIndex].CloneNode(true)
            : new CellFormat();
        candidate.NumberFormatId = numberFormatId;
        candidate.ApplyNumberFormat = true;

        // Reusing an identical existing format stops the stylesheet from growing each time the
        // same combination is requested.
        var existingIndex = cellFormats.FindIndex(f => SameCellFormat(f, candidate));
        if (existingIndex >= 0)
            return (uint)existingIndex;

        stylesheet.CellFormats.AppendChild(candidate);
        stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.Elements<CellFormat>().Count();
        // The appended format is last, so its zero-based index is the new count minus one.
        return (uint)stylesheet.CellFormats.Elements<CellFormat>().Count() - 1;
    }

    private static bool SameCellFormat(CellFormat a, CellFormat b)
    {
        // Attributes are sorted by their name=value text so that attribute order does not affect
        // the comparison; child XML must match exactly.
        string Attributes(CellFormat f) => string.Join(";",
            f.GetAttributes()
                .Select(x => $"{x.LocalName}={x.Value}")
                .OrderBy(s => s, StringComparer.Ordinal));

        return Attributes(a) == Attributes(b)
            && a.InnerXml == b.InnerXml;
    }

    private static bool HasDateTimeNumberFormat(WorkbookStylesPart stylesPart, uint styleIndex)
    {
        var stylesheet = stylesPart.Stylesheet;
        var cellFormats = stylesheet?.CellFormats?.Elements<CellFormat>().ToList();
        // A missing stylesheet, missing cell formats or an out-of-range index is treated as not a
        // date format.
        if (cellFormats is null || styleIndex >= cellFormats.Count)
            return false;

        var numberFormatId = cellFormats[(int)styleIndex].NumberFormatId?.Value;
        if (numberFormatId is null)
            return false;

        // Built-in ids are checked first; only custom ids need their format code looked up.
        if (BuiltInDateTimeNumberFormatIds.Contains(numberFormatId.Value))
            return true;

        var formatCode = stylesheet?.NumberingFormats?.Elements<NumberingFormat>()
            .FirstOrDefault(f => f.NumberFormatId?.Value == numberFormatId.Value)?.FormatCode?.Value;
        // A code containing '@' is a text format and is rejected even if it holds date letters.
        if (string.IsNullOrEmpty(formatCode) || formatCode.Contains('@'))
            return false;

        // Any y, d, h or s in the code counts as a date or time format. For example, "yyyy/mm/dd"
        // matches and "0.00" does not.
        return formatCode.IndexOfAny(['y', 'Y', 'd', 'D', 'h', 'H', 's', 'S']) >= 0;
    }

    private static void SetTextOrClear(Row row, string cellRef, string? text)
    {
        // Empty strings clear the cell just like null, so no blank string cell is written.
        if (string.IsNullOrEmpty(text))
        {
            ClearCell(row, cellRef);
            return;
        }

        SetCellValue(row, cellRef, text, CellValues.String);
    }

    private static void SetNumberOrClear(Row row, string cellRef, int? value)
    {
        if (value is null)
        {
            ClearCell(row, cellRef);
            return;
        }

        // Invariant culture keeps the digits free of locale grouping or signs that Excel would not
        // parse.
        SetCellValue(row, cellRef,
            value.Value.ToString(CultureInfo.InvariantCulture),
            CellValues.Number);
    }

    private static void SetCategoryCell(Row row, string cellRef, string? text, uint? styleIndex)
    {
        // The style is applied only when text is written; clearing leaves no styled empty cell.
        if (string.IsNullOrEmpty(text))
        {
            ClearCell(row, cellRef);
            return;
        }

        SetCellValue(row, cellRef, text, CellValues.String);
        if (styleIndex is not null)
            row.Elements<Cell>().First(c => c.CellReference?.Value == cellRef).StyleIndex = styleIndex;
    }

    // --- Styles ---

    private static WorkbookStylesPart EnsureStylesPart(WorkbookPart workbookPart)
    {
        var stylesPart = workbookPart.WorkbookStylesPart;
        // An existing part that already has a stylesheet is returned untouched, so a template's
        // styles are kept.
        if (stylesPart?.Stylesheet is not null)
            return stylesPart;

        stylesPart ??= workbookPart.AddNewPart<WorkbookStylesPart>();
        // The minimal stylesheet holds one font, the two standard leading fills (none and
        // gray125), one border and one default cell format, so style index 0 is always valid.
        stylesPart.Stylesheet = new Stylesheet(
            new Fonts(new Font()) { Count = 1 },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }))
            { Count = 2 },
            new Borders(new Border()) { Count = 1 },
            new CellFormats(new CellFormat()) { Count = 1 });
        return stylesPart;
    }
}
