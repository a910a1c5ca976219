/*
 * Creates, finds and checks the recipient worksheets of an Excel workbook through the Open XML
 * SDK. CreateRecipientAnalysisSheet adds a worksheet part with set column widths and a header row,
 * then registers it in the workbook's sheet list. GetOrCreateRecipientSummarySheetData either
 * creates the summary sheet or resolves the existing one's part and checks its header row with
 * VerifyHeaderGeneric, which returns a Japanese error message or null. The two FindLastUsed
 * methods scan rows from 2 upward for content in their own sheet's columns and return 1 when no
 * data row has any.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
{
    /// <summary>
    /// The returned SheetData is the same instance placed inside the new Worksheet, so rows
    /// appended to it end up in the saved sheet.
    /// </summary>
    private static (WorksheetPart WorksheetPart, SheetData SheetData) CreateRecipientAnalysisSheet(WorkbookPart workbookPart)
    {
        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        SheetData sheetData = new();

        // Columns 8 and 9 get no Column entry, so they keep the default width.
        worksheetPart.Worksheet = new Worksheet(
            new SheetViews(
                new SheetView { WorkbookViewId = 0 }),
            new SheetFormatProperties { DefaultRowHeight = 15 },
            new Columns(
                new Column { Min = 1, Max = 1, Width = RecipientColumnWidth, CustomWidth = true },
                new Column { Min = 2, Max = 2, Width = 18, CustomWidth = true },
                new Column { Min = 3, Max = 3, Width = 28, CustomWidth = true },
                new Column { Min = 4, Max = 4, Width = 16, CustomWidth = true },
                new Column { Min = 5, Max = 5, Width = 28, CustomWidth = true },
                new Column { Min = 6, Max = 6, Width = 16, CustomWidth = true },
                new Column { Min = 7, Max = 7, Width = RecipientColumnWidth, CustomWidth = true },
                new Column { Min = 10, Max = 10, Width = 20, CustomWidth = true },
                new Column { Min = 11, Max = 11, Width = RecipientColumnWidth, CustomWidth = true },
                new Column { Min = 12, Max = 12, Width = 40, CustomWidth = true }),
            sheetData);

        Row headerRow = new() { RowIndex = 1 };
        foreach ((string columnLetter, string header) in RecipientAnalysisColumns)
        {
            // Header text goes straight into each cell with the String data type instead of the
            // shared string table.
            headerRow.AppendChild(new Cell
            {
                CellReference = $"{columnLetter}1",
                DataType = CellValues.String,
                CellValue = new CellValue(header),
            });
        }
        sheetData.AppendChild(headerRow);

        // A workbook without a Sheets element gets one, so the new sheet always has a list to
        // join.
        Sheets? sheets = workbookPart.Workbook.GetFirstChild<Sheets>() ?? workbookPart.Workbook.AppendChild(new Sheets());
        // Sheet ids must be unique, so the new one is the highest existing id plus one: ids 1 and
        // 3 give 4, and an empty list gives 1.
        uint nextSheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1;
        sheets.AppendChild(new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = nextSheetId,
            Name = RecipientAnalysisSheetName,
        });

        return (worksheetPart, sheetData);
    }

    private static string? VerifyRecipientAnalysisHeader(SheetData sheetData, SharedStringTablePart? sharedStrings) =>
        VerifyHeaderGeneric(sheetData, sharedStrings, 1, RecipientAnalysisColumns, RecipientAnalysisSheetName);

    private static string? VerifyHeaderGeneric(
        SheetData sheetData,
        SharedStringTablePart? sharedStrings,
        int headerRowIndex,
        (string ColumnLetter, string Header)[] columns,
        string sheetNameForError)
    {
        // The header row is matched by its RowIndex attribute, so a row without one never counts
        // as the header.
        Row? headerRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == headerRowIndex);

        if (headerRow is null)
        {
            return $"シート「{sheetNameForError}」の列構成が想定と異なります" +
                $"({headerRowIndex}行目にヘッダー行が見つかりません)。";
        }

        foreach ((string columnLetter, string header) in columns)
        {
            string cellRef = $"{columnLetter}{headerRowIndex}";
            // The cell is matched by its exact reference, such as "B1", and compared ordinally, so
            // any difference in case or spacing is a mismatch.
            Cell? cell = headerRow.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == cellRef);
            string? actual = GetCellText(cell, sharedStrings);
            if (!string.Equals(actual, header, StringComparison.Ordinal))
            {
                // Checking stops at the first mismatching column, so the message names only that
                // one cell.
                return $"シート「{sheetNameForError}」の列構成が想定と異なります" +
                    $"({cellRef}: 期待値「{header}」、実際「{actual ?? "(空)"}」)。";
            }
        }

        return null;
    }

    private static int FindLastUsedRecipientAnalysisRow(SheetData sheetData)
    {
        // Starting at 1 means a sheet with only its header, or with no used data rows, reports row
        // 1.
        int highest = 1;
        foreach (Row row in sheetData.Elements<Row>())
        {
            if (row.RowIndex is null) continue;
            uint rowIndex = row.RowIndex.Value;
            if (rowIndex < 2) continue;

            int rowInt = (int)rowIndex;
            // Rows at or below the current maximum are skipped without inspecting cells; rows out
            // of order still work, since rows 2, 5, 3 with content give 5 and row 3 is skipped.
            if (rowInt <= highest) continue;

            if (IsRecipientAnalysisRowUsed(row))
            {
                highest = rowInt;
            }
        }

        return highest;
    }

    private static int FindLastUsedRecipientSummaryRow(SheetData sheetData)
    {
        int highest = 1;
        foreach (Row row in sheetData.Elements<Row>())
        {
            if (row.RowIndex is null) continue;
            uint rowIndex = row.RowIndex.Value;
            if (rowIndex < 2) continue;

            int rowInt = (int)rowIndex;
            if (rowInt <= highest) continue;

            // Only cells in the summary columns count, so content in any other column leaves the
            // row unused.
            bool hasContent = row.Elements<Cell>().Any(cell =>
            {
                string? cellRef = cell.CellReference?.Value;
                if (cellRef is null) return false;
                string columnLetter = GetColumnLetter(cellRef);
                return RecipientSummaryColumnLetterSet.Contains(columnLetter) && IsCellUsed(cell);
            });
            if (hasContent)
            {
                highest = rowInt;
            }
        }

        return highest;
    }

    /// <summary>
    /// Same column filter as the summary scan, but against the analysis column set; cells without a
    /// reference are ignored.
    /// </summary>
    private static bool IsRecipientAnalysisRowUsed(Row row)
    {
        foreach (Cell cell in row.Elements<Cell>())
        {
            string? cellRef = cell.CellReference?.Value;
            if (cellRef is null) continue;

            string columnLetter = GetColumnLetter(cellRef);
            if (!RecipientAnalysisColumnLetterSet.Contains(columnLetter)) continue;

            if (IsCellUsed(cell)) return true;
        }

        return false;
    }

    private static (RecipientSheetOutcome Outcome, WorksheetPart? WorksheetPart, SheetData? SheetData, string? ErrorMessage) GetOrCreateRecipientSummarySheetData(
        WorkbookPart workbookPart,
        SharedStringTablePart? sharedStrings,
        WorkbookStylesPart stylesPart)
    {
        // The sheet is found by name; if the workbook element is null the lookup also yields null
        // and a new sheet is created.
        Sheet? recipientSheet = workbookPart.Workbook?.Descendants<Sheet>()
            .FirstOrDefault(s => (string?)s.Name == RecipientSummarySheetName);
        if (recipientSheet is null)
        {
            (WorksheetPart worksheetPart, SheetData sheetData) = CreateRecipientSummarySheet(workbookPart, stylesPart);
            return (RecipientSheetOutcome.Ready, worksheetPart, sheetData, null);
        }

        // A sheet entry without a relationship id, or one pointing to a part that is not a
        // worksheet, is reported as a structure error.
        if (recipientSheet.Id?.Value is null
            || workbookPart.GetPartById(recipientSheet.Id.Value) is not WorksheetPart recipientWorksheetPart)
        {
            return (RecipientSheetOutcome.StructureError, null, null, "シート「宛先別集計」を読み取れませんでした。");
        }

        SheetData? recipientSheetData = recipientWorksheetPart.Worksheet?.GetFirstChild<SheetData>();
        if (recipientSheetData is null)
        {
            return (RecipientSheetOutcome.StructureError, null, null, "シート「宛先別集計」の構造を読み取れませんでした。");
        }

        // On a header mismatch no part or data is returned, so nothing can be written into a sheet
        // whose columns differ.
        string? headerError = VerifyHeaderGeneric(recipientSheetData, sharedStrings, 1, RecipientSummaryColumns, RecipientSummarySheetName);
        if (headerError is not null)
        {
            return (RecipientSheetOutcome.HeaderMismatch, null, null, headerError);
        }

        return (RecipientSheetOutcome.Ready, recipientWorksheetPart, recipientSheetData, null);
    }
}
