/*
 * Adds or updates an autofilter over a sheet's header and data rows, but first refuses if the
 * target range overlaps an Excel table, if a table or existing filter range cannot be parsed, or
 * if an existing filter has different columns or a different header row. Apply runs FindConflict
 * before it changes anything. It then inserts the autoFilter element at a schema-valid position if
 * there is none, sets its reference, and copies the range into the sheet-local _FilterDatabase
 * defined name. Range strings are parsed with a time-limited regex into 1-based column and row
 * numbers.
 */
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace MailAnalyzer.Export.Excel;

/// <summary>
/// 出力シートの見出し行にExcelの自動フィルターを付ける。
///
/// 競合はシートごとに事前検査して一件も変更しない。
/// 名前付きExcelテーブル・自動フィルターとの競合は、安全に解決できないものとして拒否する。
/// </summary>
internal static class WorksheetAutoFilter
{
    /// <summary>
    /// A workbook can hold several entries with this name, so an entry is matched by this name and
    /// by LocalSheetId.
    /// </summary>
    private const string FilterDatabaseName = "_xlnm._FilterDatabase";

    /// <summary>
    /// Inclusive bounds with 1-based column numbers, so A1:C10 becomes (1, 1, 3, 10).
    /// </summary>
    private readonly record struct CellRange(int FirstColumn, int FirstRow, int LastColumn, int LastRow);

    /// <summary>
    /// <paramref name="target"/>の範囲に対する競合を、変更前に拒否理由として返す。
    /// </summary>
    public static string? FindConflict(WorksheetPart worksheetPart, AutoFilterTarget target, int lastDataRowIndex)
    {
        // A sheet part with no root element is reported as an exception, not as having no
        // conflict.
        var worksheet = worksheetPart.Worksheet
            ?? throw new InvalidDataException(
                $"シート「{target.SheetName}」の構造を読み取れませんでした。");

        var newRange = target.RangeFor(lastDataRowIndex);

        foreach (var tablePart in worksheetPart.TableDefinitionParts)
        {
            var table = tablePart.Table;
            var tableRef = table?.Reference?.Value;
            var tableName = table?.DisplayName?.Value ?? table?.Name?.Value ?? "(名前なし)";

            if (tableRef is null || !TryParseRange(tableRef, out var tableRange))
            {
                return $"シート「{target.SheetName}」のExcelテーブル「{tableName}」の範囲を確認できないため、"
                    + "テーブルのフィルターと競合しないことを確認できません。";
            }

            // ParseRange throws FormatException if the target's own range does not parse; this
            // line runs only when the sheet has at least one table. Example: table A1:D5 and
            // target B3:F20 overlap because columns 1..4 meet 2..6 and rows 1..5 meet 3..20.
            if (Overlaps(tableRange, ParseRange(newRange)))
            {
                return $"シート「{target.SheetName}」のExcelテーブル「{tableName}」({tableRef})がフィルター範囲"
                    + $"({newRange})と重なっています。テーブルのフィルターと重ねて設定することはできません。";
            }
        }

        // Only the first autoFilter child is examined.
        var existing = worksheet.GetFirstChild<AutoFilter>();

        if (existing is null)
        {
            return null;
        }

        // 既存のフィルターが想定と同じ列・見出し行である場合に限り、範囲の更新を許す。
        var existingRef = existing.Reference?.Value;

        if (existingRef is null || !TryParseRange(existingRef, out var existingRange))
        {
            return $"シート「{target.SheetName}」の既存のオートフィルターの範囲を確認できません。";
        }

        // The last row is not compared, so an existing A1:F50 is accepted for target columns A..F
        // with header row 1, and Apply then moves its end to the new last data row.
        if (existingRange.FirstColumn != ColumnNumber(target.FirstColumn)
            || existingRange.LastColumn != ColumnNumber(target.LastColumn)
            || existingRange.FirstRow != target.HeaderRowIndex)
        {
            return $"シート「{target.SheetName}」に、想定({target.FirstColumn}{target.HeaderRowIndex}:"
                + $"{target.LastColumn}…)と異なる範囲のオートフィルター({existingRef})があります。"
                + "利用者が設定したフィルターを上書きしないため、範囲を変更しません。";
        }

        return null;
    }

    /// <summary>
    /// <paramref name="target"/>の表示列だけを対象に、オートフィルターを付ける。
    /// </summary>
    /// <returns>競合を理由にした拒否理由。問題ない場合は<c>null</c>。</returns>
    public static string? Apply(
        WorkbookPart workbookPart,
        WorksheetPart worksheetPart,
        AutoFilterTarget target,
        int lastDataRowIndex)
    {
        // Checking first means a rejected sheet is left unmodified.
        if (FindConflict(worksheetPart, target, lastDataRowIndex) is { } conflict)
        {
            return conflict;
        }

        // FindConflict has already thrown if Worksheet was null.
        var worksheet = worksheetPart.Worksheet!;
        var range = target.RangeFor(lastDataRowIndex);

        var autoFilter = worksheet.GetFirstChild<AutoFilter>();

        // An existing element is reused, so only its Reference changes and its child elements
        // stay.
        if (autoFilter is null)
        {
            autoFilter = new AutoFilter();
            InsertAutoFilter(worksheet, autoFilter);
        }

        autoFilter.Reference = range;

        // Without this, the defined name would still point to the old range.
        UpdateFilterDatabaseName(workbookPart, worksheetPart, target.SheetName, range);

        return null;
    }

    /// <summary>
    /// 変更後のオートフィルター範囲の文字列表現。再読み取りの検証で使う。
    /// </summary>
    public static string? GetReference(WorksheetPart worksheetPart)
    {
        return worksheetPart.Worksheet?.GetFirstChild<AutoFilter>()?.Reference?.Value;
    }

    /// <summary>
    /// <c>&lt;autoFilter&gt;</c>は、スキーマで定められた位置（<c>&lt;sheetData&gt;</c>などの後）に挿入する。
    /// 位置がずれると、保存はできても再読み取りで失敗することがある。
    /// </summary>
    private static void InsertAutoFilter(Worksheet worksheet, AutoFilter autoFilter)
    {
        // Example: if the sheet has SheetViews and SheetData, the filter goes directly after
        // SheetData; if it has none of the listed types, it is prepended.
        var afterElement = worksheet.ChildElements
            .LastOrDefault(e => PrecedingElementTypes.Contains(e.GetType()));

        if (afterElement is not null)
        {
            worksheet.InsertAfter(autoFilter, afterElement);
        }
        else
        {
            worksheet.PrependChild(autoFilter);
        }
    }

    /// <summary>
    /// Excelは、シートごとのオートフィルターを定義名<c>_xlnm._FilterDatabase</c>にも写している。
    /// シートの範囲が変わったのに、この名前が古いままだと、Excelがブックを開くたびに、
    /// 存在しない／範囲の異なるシートの部品への参照として「修復しますか？」と尋ねてくる。
    /// </summary>
    private static void UpdateFilterDatabaseName(
        WorkbookPart workbookPart, WorksheetPart worksheetPart, string sheetName, string range)
    {
        var workbook = workbookPart.Workbook!;
        var sheets = workbook.GetFirstChild<Sheets>()!.Elements<Sheet>().ToList();
        var relationshipId = workbookPart.GetIdOfPart(worksheetPart);
        // LocalSheetId refers to a sheet by its zero-based position in Sheets, not by its
        // relationship id.
        var sheetPosition = sheets.FindIndex(s => s.Id?.Value == relationshipId);

        // If the sheet is not listed, the sheet-level filter is kept but no defined name is
        // written.
        if (sheetPosition < 0)
        {
            return;
        }

        var definedNames = workbook.GetFirstChild<DefinedNames>();

        // A new DefinedNames is placed after the last element that must come before it, so schema
        // order holds.
        if (definedNames is null)
        {
            definedNames = new DefinedNames();
            var lastAfter = workbook.ChildElements
                .LastOrDefault(e => PrecedingWorkbookElementTypes.Contains(e.GetType()));

            if (lastAfter is not null)
            {
                workbook.InsertAfter(definedNames, lastAfter);
            }
            else
            {
                workbook.PrependChild(definedNames);
            }
        }

        var parsed = ParseRange(range);
        // Quotes are doubled for the formula syntax: sheet Q'1 becomes 'Q''1'.
        var quotedName = $"'{sheetName.Replace("'", "''")}'";
        // Example: range A1:F20 on sheet Data gives 'Data'!$A$1:$F$20.
        var referenceText =
            $"{quotedName}!${ColumnLetters(parsed.FirstColumn)}${parsed.FirstRow}"
            + $":${ColumnLetters(parsed.LastColumn)}${parsed.LastRow}";

        // Requiring a matching LocalSheetId leaves other sheets' filter names untouched; only the
        // first match is updated.
        var existing = definedNames.Elements<DefinedName>()
            .FirstOrDefault(d => d.Name?.Value == FilterDatabaseName
                && d.LocalSheetId?.Value is { } localSheetId
                && (int)localSheetId == sheetPosition);

        if (existing is not null)
        {
            existing.Text = referenceText;
        }
        else
        {
            // The new name is hidden and scoped to this sheet's position.
            definedNames.AppendChild(new DefinedName(referenceText)
            {
                Name = FilterDatabaseName,
                LocalSheetId = (uint)sheetPosition,
                Hidden = true,
            });
        }
    }

    /// <summary>
    /// Both ends need letters and digits, so a single-cell reference such as A1 does not match; a
    /// match that runs past 100 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex RangePattern = new(
        @"^\$?(?<c1>[A-Z]{1,3})\$?(?<r1>[0-9]{1,7}):\$?(?<c2>[A-Z]{1,3})\$?(?<r2>[0-9]{1,7})$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary><c>autoFilter</c>より前に来るべき要素の、スキーマ上の型。</summary>
    private static readonly Type[] PrecedingElementTypes =
    [
        typeof(SheetProperties),
        typeof(SheetDimension),
        typeof(SheetViews),
        typeof(SheetFormatProperties),
        typeof(Columns),
        typeof(SheetData),
        typeof(SheetCalculationProperties),
        typeof(SheetProtection),
        typeof(ProtectedRanges),
        typeof(Scenarios),
    ];

    /// <summary>
    /// Element types that come before definedNames in a workbook, used to choose where a new
    /// DefinedNames goes.
    /// </summary>
    private static readonly Type[] PrecedingWorkbookElementTypes =
    [
        typeof(FileVersion),
        typeof(FileSharing),
        typeof(WorkbookProperties),
        typeof(WorkbookProtection),
        typeof(BookViews),
        typeof(Sheets),
        typeof(FunctionGroups),
        typeof(ExternalReferences),
    ];

    private static bool TryParseRange(string value, out CellRange range)
    {
        range = default;
        // Trimming and upper-casing let " a1:c5 " parse as A1:C5.
        var match = RangePattern.Match(value.Trim().ToUpperInvariant());

        if (!match.Success)
        {
            return false;
        }

        var firstColumn = ColumnNumber(match.Groups["c1"].Value);
        var firstRow = int.Parse(match.Groups["r1"].Value, System.Globalization.CultureInfo.InvariantCulture);
        var lastColumn = ColumnNumber(match.Groups["c2"].Value);
        var lastRow = int.Parse(match.Groups["r2"].Value, System.Globalization.CultureInfo.InvariantCulture);
        range = new CellRange(firstColumn, firstRow, lastColumn, lastRow);
        // Reversed bounds such as C5:A1 still fill range but return false, so callers treat them
        // as unparseable.
        return firstColumn <= lastColumn && firstRow <= lastRow;
    }

    private static CellRange ParseRange(string value)
    {
        return TryParseRange(value, out var range)
            ? range
            : throw new FormatException($"範囲を解釈できません: {value}");
    }

    private static bool Overlaps(CellRange a, CellRange b)
    {
        // Bounds are inclusive, so A1:B2 and B2:C3 overlap at B2.
        return a.FirstColumn <= b.LastColumn && b.FirstColumn <= a.LastColumn
            && a.FirstRow <= b.LastRow && b.FirstRow <= a.LastRow;
    }

    private static int ColumnNumber(string letters)
    {
        // Letters are read as base 26 with A=1 and no zero digit: AB = 1*26 + 2 = 28.
        return letters.Aggregate(0, (n, ch) => (n * 26) + (ch - 'A' + 1));
    }

    private static string ColumnLetters(int number)
    {
        var letters = string.Empty;

        while (number > 0)
        {
            // This inverts ColumnNumber. For 28: remainder 27%26=1 gives B, and the number becomes
            // (28-1-1)/26=1; then remainder 0 gives A, which yields AB. A number of zero or less
            // yields an empty string.
            var remainder = (number - 1) % 26;
            letters = (char)('A' + remainder) + letters;
            number = (number - remainder - 1) / 26;
        }

        return letters;
    }
}
