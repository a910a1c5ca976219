/*
 * Writes one worksheet row per To recipient of each non-duplicate mail, filling columns A to L
 * from the analysis outcome, and supplies the cell helpers those rows use. Cells are looked up by
 * exact reference, created and inserted by column letter when missing, then overwritten or
 * cleared. Style indexes are created on first need and reused, through locals for one call or
 * dictionaries the caller passes in. The remaining helpers read cell text back, locate cells in a
 * verification sheet, build a format signature and match rows that lack a message id against a
 * key.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.MailTime;

namespace MailAnalyzer.Export.Excel;

/// <summary>
/// メール解析モデルを、運用者が確認しやすい Excel に書き出す軽量エクスポートです。
/// </summary>
public sealed partial class MailLogExcelExporter
{
    private static void WriteRecipientAnalysisRows(
        SheetData sheetData,
        int nextRow,
        IReadOnlyList<(BatchAnalysisItem Item, DuplicateReason Reason)> itemDecisions,
        WorkbookStylesPart stylesPart,
        Dictionary<FindingCategory, uint> categoryStyleCache,
        MailTimestampResolver timestampResolver,
        Dictionary<uint, uint> receivedRecordStyleCache)
    {
        // Both caches start empty for each call, so the wrap-text style is created at most once
        // here and then shared by subject and finding cells.
        uint? wrapStyleCache = null;
        uint? dateTimeStyleCache = null;
        var dateTimeStyleIndex = GetOrCreateDateTimeStyleIndex(stylesPart, ref dateTimeStyleCache);

        foreach (var (item, reason) in itemDecisions)
        {
            // Items marked with any duplicate reason produce no rows at all.
            if (reason != DuplicateReason.None)
            {
                continue;
            }

            var mailData = item.Outcome.Result?.MailData;
            var result = item.Outcome.Result;
            var excelTimestamp = ResolveExcelTimestamp(timestampResolver, mailData);
            var findings = result?.Findings ?? Array.Empty<AnalysisFinding>();
            // Only Success and PartialSuccess count as analyzed; any other status leaves the score
            // and classification cells cleared.
            var isAnalyzed = item.Outcome.Status is MailAnalysisStatus.Success or MailAnalysisStatus.PartialSuccess;
            var attentionLevel = MapAttentionLevelDisplay(item.Outcome, isAnalyzed);
            var riskScore = isAnalyzed ? result?.RiskScore?.Total : null;
            var primaryClassification = isAnalyzed
                ? MapPrimaryClassificationDisplay(result!.PrimaryClassification)
                : null;
            var categorySummary = BuildCategorySummary(findings);
            var primaryCategory = GetPrimaryCategory(findings);
            // Only the category summary cell in column K gets the fill of the primary category;
            // with no findings it keeps no fill style.
            uint? rowFillStyleIndex = primaryCategory is { } cat
                ? GetOrCreateCategoryFillStyleIndex(stylesPart, cat, categoryStyleCache)
                : null;
            var findingSummary = SummarizeFindings(findings);
            uint? rowSubjectStyleIndex = !string.IsNullOrEmpty(mailData?.Subject)
                ? GetOrCreateWrapTextStyleIndex(stylesPart, ref wrapStyleCache)
                : null;
            uint? findingStyleIndex = !string.IsNullOrEmpty(findingSummary)
                ? GetOrCreateWrapTextStyleIndex(stylesPart, ref wrapStyleCache)
                : null;

            // A mail without To addresses still gets one row, from a placeholder with null address
            // and name. With three recipients, three rows repeat the mail columns and nextRow
            // advances by three.
            var recipients = mailData?.ToAddresses is { Count: > 0 } ? mailData.ToAddresses : [new MailAddressInfo(null, null)];
            foreach (var to in recipients)
            {
                var row = GetOrCreateRow(sheetData, nextRow);
                SetTextOrClear(row, $"A{nextRow}", mailData?.MessageId);
                SetDateOrClear(row, $"B{nextRow}", excelTimestamp.JapanTime, dateTimeStyleIndex);
                // Column B gets an extra style when the timestamp came from a Received record
                // rather than another source.
                if (excelTimestamp.FromReceivedRecord)
                {
                    ApplyReceivedRecordStyle(row, $"B{nextRow}", stylesPart, receivedRecordStyleCache);
                }

                SetTextOrClear(row, $"C{nextRow}", to.Address);
                SetTextOrClear(row, $"D{nextRow}", to.DisplayName);
                SetTextOrClear(row, $"E{nextRow}", mailData?.FromAddress);
                SetTextOrClear(row, $"F{nextRow}", mailData?.DisplayName);
                SetCategoryCell(row, $"G{nextRow}", mailData?.Subject, rowSubjectStyleIndex);
                SetTextOrClear(row, $"H{nextRow}", attentionLevel);
                SetNumberOrClear(row, $"I{nextRow}", riskScore);
                SetTextOrClear(row, $"J{nextRow}", primaryClassification);
                SetCategoryCell(row, $"K{nextRow}", categorySummary, rowFillStyleIndex);
                SetCategoryCell(row, $"L{nextRow}", findingSummary, findingStyleIndex);
                nextRow++;
            }
        }
    }

    private static void SetCellValue(Row row, string cellRef, string value, CellValues dataType)
    {
        // An existing cell is reused so rewriting a row replaces values instead of adding
        // duplicate cells.
        var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == cellRef);
        if (cell is null)
        {
            cell = new Cell { CellReference = cellRef };
            InsertCellInOrder(row, cell);
        }

        // A formula or inline string left on a reused cell is dropped so that only the written
        // value remains.
        cell.CellFormula = null;
        cell.InlineString = null;
        cell.DataType = dataType;
        cell.CellValue = new CellValue(value);
    }

    /// <summary>
    /// A missing cell is left absent, and a present one keeps its style index while losing its
    /// value, formula and type.
    /// </summary>
    private static void ClearCell(Row row, string cellRef)
    {
        var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == cellRef);
        if (cell is null) return;
        cell.CellFormula = null;
        cell.InlineString = null;
        cell.CellValue = null;
        cell.DataType = null;
    }

    private static void InsertCellInOrder(Row row, Cell newCell)
    {
        // The new cell goes before the first existing cell whose column letters compare ordinally
        // greater, for example B before C in a row holding A and C, or at the end if none is
        // greater.
        var newCol = GetColumnLetter(newCell.CellReference!.Value!);
        Cell? insertBefore = null;
        foreach (var existing in row.Elements<Cell>())
        {
            if (existing.CellReference?.Value is null) continue;
            var existCol = GetColumnLetter(existing.CellReference.Value);
            if (string.CompareOrdinal(existCol, newCol) > 0)
            {
                insertBefore = existing;
                break;
            }
        }

        if (insertBefore is null)
            row.AppendChild(newCell);
        else
            row.InsertBefore(newCell, insertBefore);
    }

    private static string GetColumnLetter(string cellReference)
    {
        // Takes the leading letters only, so "AB12" gives "AB".
        var i = 0;
        while (i < cellReference.Length && char.IsLetter(cellReference[i])) i++;
        return cellReference[..i];
    }

    private static string? GetCellText(Cell? cell, SharedStringTablePart? sharedStrings)
    {
        if (cell is null) return null;

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.Text?.Text;
        }

        // A shared-string cell stores an index into the table; an index past the end yields null.
        if (cell.DataType?.Value == CellValues.SharedString && sharedStrings?.SharedStringTable is not null)
        {
            var value = cell.CellValue;
            if (value is not null && int.TryParse(value.InnerText, out var idx))
            {
                return sharedStrings.SharedStringTable.Elements<SharedStringItem>()
                    .ElementAtOrDefault(idx)?.InnerText;
            }
        }

        // Plain values, and shared-string cells when no table is available, return the raw stored
        // text.
        return cell.CellValue?.InnerText;
    }

    private static Cell? FindVerifyCell(SheetData verifySheetData, int rowIndex, string letter)
    {
        // The row is matched by RowIndex first, then the cell by the letter joined with that row
        // number.
        var row = verifySheetData.Elements<Row>()
            .FirstOrDefault(r => r.RowIndex is not null && (int)r.RowIndex.Value == rowIndex);
        if (row is null) return null;

        return row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == $"{letter}{rowIndex}");
    }

    internal static string GetCellFormatSignature(CellFormat format)
    {
        // Only child elements are concatenated, so attributes set directly on the CellFormat do
        // not affect the signature.
        return string.Concat(format.ChildElements.Select(c => c.OuterXml));
    }

    private readonly record struct ExcelTimestamp(DateTimeOffset? JapanTime, bool FromReceivedRecord);

    private sealed partial record ExistingNoMessageIdRow(
        long? Seconds,
        string From,
        string Subject,
        string To)
    {
        public bool Matches(NoMessageIdKey key)
        {
            // A match needs a known second equal to either the Japan or the sender second of the
            // key, plus equal non-empty From, Subject and To. A row with 100 seconds matches a key
            // with JapanSeconds 90 and SenderSeconds 100, while a null Seconds or any empty text
            // always fails.
            if (Seconds is { } seconds
                && (seconds == key.JapanSeconds || key.SenderSeconds is { } sender && seconds == sender)
                && From.Length > 0
                && From == key.From
                && Subject.Length > 0
                && Subject == key.Subject
                && To.Length > 0)
            {
                return To == key.To;
            }

            return false;
        }
    }
}
