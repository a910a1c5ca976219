/*
 * Reads and writes the mail log worksheet, where row 8 holds the headers and data rows start at
 * row 9. Scanning helpers find the last row with content in the known columns, the highest
 * positive number in column A, and the Message-IDs in column U. For rows with no Message-ID they
 * collect a key made of the received time in seconds, the lower-cased sender, the subject and the
 * recipients. These scans let duplicates be recognised before WriteRow fills columns A through Y
 * for one analyzed mail. Mapping helpers turn status, attention level, findings and categories
 * into the Japanese cell labels, and BuildExportResultMessage summarizes the counts.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;

namespace MailAnalyzer.Export.Excel;

/// <summary>
/// 全件一覧の Excel 出力を担当する。
/// シート名: 「メール受信ログ」
/// ヘッダー行: 8行目
/// データ開始行: 9行目
/// </summary>
public sealed partial class MailLogExcelExporter
{
    /// <summary>
    /// ヘッダー行の従来列（先頭 <see cref="LegacyColumnCount"/> 列）がすべて現行の見出しと一致する場合に限り、
    /// それ以降の列で見出しが空のものに見出しを書き込む。
    /// 書式は W 列（なければ V 列）の見出しセルのものを使う。
    /// </summary>
    private static void MigrateRecipientColumnHeadersIfNeeded(
        SheetData sheetData,
        SharedStringTablePart sharedStrings)
    {
        // Looks up the header row by RowIndex 8. If the sheet has no row element with that index,
        // no header is migrated.
        var headerRow = sheetData.Elements<Row>()
            .FirstOrDefault(row => row.RowIndex?.Value == 8);
        if (headerRow is null)
        {
            return;
        }

        // A single legacy header that differs by ordinal comparison, or whose cell is absent, ends
        // the method before anything is written. A sheet with a different layout is therefore left
        // untouched.
        foreach (var (column, header) in Columns.Take(LegacyColumnCount))
        {
            var cellRef = $"{column}8";
            var existingText = GetCellText(
                headerRow.Elements<Cell>().FirstOrDefault(cell => cell.CellReference?.Value == cellRef),
                sharedStrings);
            if (!string.Equals(existingText, header, StringComparison.Ordinal))
            {
                return;
            }
        }

        // New header cells copy the style of W8, or of V8 when W8 has no cell or style. If neither
        // has a style, the cells keep whatever style SetCellValue gives them.
        var headerStyleIndex = headerRow.Elements<Cell>()
            .FirstOrDefault(cell => cell.CellReference?.Value == "W8")?.StyleIndex
            ?? headerRow.Elements<Cell>()
                .FirstOrDefault(cell => cell.CellReference?.Value == "V8")?.StyleIndex;

        foreach (var (column, header) in Columns.Skip(LegacyColumnCount))
        {
            var cellRef = $"{column}8";
            var existingText = GetCellText(
                headerRow.Elements<Cell>().FirstOrDefault(cell => cell.CellReference?.Value == cellRef),
                sharedStrings);
            // Headers that already have text are kept as they are, so running the migration twice
            // writes nothing new the second time.
            if (!string.IsNullOrEmpty(existingText))
            {
                continue;
            }

            SetCellValue(headerRow, cellRef, header, CellValues.String);
            if (headerStyleIndex is not null)
            {
                // Relies on SetCellValue having just created or updated the cell at cellRef; First
                // would throw if no cell carried that reference.
                headerRow.Elements<Cell>().First(cell => cell.CellReference?.Value == cellRef).StyleIndex = headerStyleIndex;
            }
        }
    }

    /// <summary>
    /// Returns 8 when no row from 9 onward has content, so the caller can place the next row at the
    /// result plus 1.
    /// </summary>
    private static int FindLastUsedRow(SheetData sheetData)
    {
        var lastUsedRowIndex = 8;
        foreach (var row in sheetData.Elements<Row>())
        {
            if (row.RowIndex is null || row.RowIndex.Value < 9)
            {
                continue;
            }

            var rowIndex = (int)row.RowIndex.Value;
            // Rows are not assumed to be in order. If used rows 9, 12 and 10 appear in that
            // sequence, the result is 12.
            if (rowIndex <= lastUsedRowIndex)
            {
                continue;
            }

            // Only cells in the known columns count, so content further to the right does not
            // extend the used range.
            if (IsRowUsed(row))
            {
                lastUsedRowIndex = rowIndex;
            }
        }

        return lastUsedRowIndex;
    }

    /// <summary>
    /// Returns 0 when column A holds no positive integer. Text that does not parse, zero and
    /// negative numbers are ignored. For the values "5", "abc" and "12" the result is 12.
    /// </summary>
    private static int FindMaxValidNo(SheetData sheetData, SharedStringTablePart sharedStrings)
    {
        var maxNo = 0;
        foreach (var row in sheetData.Elements<Row>())
        {
            if (row.RowIndex is null || row.RowIndex.Value < 9)
            {
                continue;
            }

            var rowIndex = (int)row.RowIndex.Value;
            var noCell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == $"A{rowIndex}");
            var noText = GetCellText(noCell, sharedStrings);
            if (noText is not null
                && int.TryParse(noText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var noValue)
                && noValue > 0
                && noValue > maxNo)
            {
                maxNo = noValue;
            }
        }

        return maxNo;
    }

    /// <summary>
    /// 壁時計時刻(<paramref name="wallClock"/>)を Excel の日時シリアル値に換算し、秒単位に丸めて返す。
    /// </summary>
    private static long ToExcelSeconds(DateTime wallClock)
    {
        // ToOADate gives days since the OLE date origin, with the time of day as the fractional
        // part. Multiplying by 86400 turns this into seconds, and rounding absorbs floating-point
        // error so the result compares equal to the serials converted from stored cells. For
        // example, 0.5 of a day becomes 43200.
        return (long)Math.Round(wallClock.ToOADate() * 86400d);
    }

    // ────────────────────────────────────────────────────────────────
    // Message-ID がない行の重複判定
    //
    // 「受信日時(秒)・差出人・件名・宛先」の4項目の一致で重複と判定する。
    // ────────────────────────────────────────────────────────────────

    private static List<ExistingNoMessageIdRow> CollectExistingNoMessageIdRows(
        SheetData sheetData,
        SharedStringTablePart sharedStrings)
    {
        var rows = new List<ExistingNoMessageIdRow>();
        foreach (var row in sheetData.Elements<Row>())
        {
            if (row.RowIndex is null || row.RowIndex.Value < 9)
            {
                continue;
            }

            var rowIndex = row.RowIndex.Value;

            // Builds a reference such as "D12" from a column letter and the current row number.
            Cell? FindCell(string column) =>
                row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == column + rowIndex);

            // Rows that have a Message-ID are covered by the Message-ID set, so they are left out
            // of the content-based comparison.
            if (!string.IsNullOrWhiteSpace(GetCellText(FindCell("U"), sharedStrings)))
            {
                continue;
            }

            var fromAddress = GetCellText(FindCell("D"), sharedStrings)?.Trim() ?? "";
            var subject = GetCellText(FindCell("G"), sharedStrings)?.Trim() ?? "";
            // A row with neither a sender nor a subject gives nothing to compare against, so it is
            // skipped.
            if (fromAddress.Length == 0 && subject.Length == 0)
            {
                continue;
            }

            // B 列(受信日時)が数値セルなら、そのシリアル値を秒に換算する。
            long? writtenTimeSeconds = null;
            var dateCell = FindCell("B");
            if (dateCell?.CellValue?.Text is { } dateText)
            {
                // In SpreadsheetML a cell with no data type is numeric. A date stored as text
                // leaves the time null, so that row cannot match by time.
                if (dateCell.DataType is null || dateCell.DataType.Value == CellValues.Number)
                {
                    if (double.TryParse(dateText, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
                    {
                        // Uses the same seconds scale as ToExcelSeconds. A serial of 45000.5
                        // becomes 45000.5 × 86400 = 3888043200.
                        writtenTimeSeconds = (long)Math.Round(serial * 86400d);
                    }
                }
            }

            // The sender is lower-cased so that addresses compare without regard to case. The
            // subject and the column X recipients are only trimmed.
            rows.Add(new ExistingNoMessageIdRow(
                writtenTimeSeconds,
                fromAddress.ToLowerInvariant(),
                subject,
                GetCellText(FindCell("X"), sharedStrings)?.Trim() ?? ""));
        }

        return rows;
    }

    /// <summary>
    /// Returns null when there is no mail data, no Japan time, or an empty sender, subject or
    /// recipient list. In those cases no content key exists for the mail.
    /// </summary>
    private static NoMessageIdKey? BuildNoMessageIdKey(
        MailTimestampResolver resolver,
        CommonMailData? mailData)
    {
        if (mailData is null)
        {
            return null;
        }

        var ts = ResolveExcelTimestamp(resolver, mailData);
        if (ts.JapanTime is not { } timeJapan)
        {
            return null;
        }

        var fromAddress = mailData.FromAddress?.Trim() ?? "";
        var subject = mailData.Subject?.Trim() ?? "";
        // Uses the same "; "-joined recipient text that WriteRow puts in column X, so it can be
        // compared with the stored cell.
        var toAddress = BuildToAddressList(mailData)?.Trim() ?? "";
        if (fromAddress.Length == 0 || subject.Length == 0 || toAddress.Length == 0)
        {
            return null;
        }

        // 受信記録由来でなく、Date ヘッダーが日本時間以外のオフセットを持つ場合は、
        // その壁時計時刻(秒)を副次キーとして持つ。
        var senderClockSeconds = !ts.FromReceivedRecord && mailData.Date is { } dateHeader
            && dateHeader.Offset != JapanOffset
                ? ToExcelSeconds(dateHeader.DateTime)
                : (long?)null;

        // The main time key is the Japan wall-clock time in seconds. The sender-clock seconds are
        // filled only when the time did not come from a receive record and the Date header carries
        // an offset other than JapanOffset.
        return new NoMessageIdKey(
            ToExcelSeconds(timeJapan.DateTime),
            senderClockSeconds,
            fromAddress.ToLowerInvariant(),
            subject,
            toAddress);
    }

    /// <summary>
    /// IDs are trimmed and compared ordinally. Empty cells are skipped, and repeated IDs collapse
    /// into one entry.
    /// </summary>
    private static HashSet<string> CollectExistingMessageIds(
        SheetData sheetData,
        SharedStringTablePart sharedStrings)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in sheetData.Elements<Row>())
        {
            if (row.RowIndex is null || row.RowIndex.Value < 9)
            {
                continue;
            }

            var rowIndex = row.RowIndex.Value;
            var messageIdCell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == $"U{rowIndex}");
            var messageId = GetCellText(messageIdCell, sharedStrings)?.Trim();
            if (!string.IsNullOrEmpty(messageId))
            {
                ids.Add(messageId);
            }
        }

        return ids;
    }

    /// <summary>
    /// An empty or whitespace-only ID returns None and leaves the mail to the content-based check.
    /// Otherwise the ID counts as a duplicate if it is already in the sheet, or if Add on
    /// seenInBatch reports it was seen earlier in this batch. Because the call adds to seenInBatch,
    /// calling it twice for the same mail marks that mail as a duplicate of itself.
    /// </summary>
    private static DuplicateReason ClassifyDuplicate(
        string? messageId,
        HashSet<string> existingIds,
        HashSet<string> seenInBatch)
    {
        var normalized = messageId?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return DuplicateReason.None;
        }

        if (existingIds.Contains(normalized))
        {
            return DuplicateReason.MessageIdMatch;
        }

        return seenInBatch.Add(normalized) ? DuplicateReason.None : DuplicateReason.MessageIdMatch;
    }

    private static string BuildExportResultMessage(
        int newCount,
        int duplicateCount,
        int failedCount,
        int contentMatchDuplicateCount = 0,
        int undecidableNoIdCount = 0)
    {
        // The first line names the three sheets updated, followed by the new, skipped and failed
        // counts.
        var message = $"「{SheetName}」「{RecipientAnalysisSheetName}」「{RecipientSummarySheetName}」を更新しました。\n\n"
            + $"新規登録：{newCount}件\n重複スキップ：{duplicateCount}件\n失敗：{failedCount}件";

        // Each note is appended only when its count is positive, so with both counts at zero the
        // message ends after the failed count.
        if (contentMatchDuplicateCount > 0)
        {
            message += "\n\n※重複スキップのうち" + contentMatchDuplicateCount + "件は、Message-IDがないため「受信日時(秒)・差出人・件名・宛先」の4項目がすべて一致するかで判定しました。";
        }

        if (undecidableNoIdCount > 0)
        {
            message += "\n※Message-IDがなく、日時などが取得できないため重複を判定できず、新規として追加したメール：" + undecidableNoIdCount + "件";
        }

        return message;
    }

    /// <summary>
    /// A row counts as used only if a cell that has a reference, in a column of ColumnLetterSet,
    /// holds content.
    /// </summary>
    private static bool IsRowUsed(Row row)
    {
        foreach (var cell in row.Elements<Cell>())
        {
            var cellRef = cell.CellReference?.Value;
            if (cellRef is null)
            {
                continue;
            }

            var columnLetter = GetColumnLetter(cellRef);
            if (!ColumnLetterSet.Contains(columnLetter))
            {
                continue;
            }

            if (IsCellUsed(cell))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A formula marks the cell as used even without a cached value. An inline string counts only
    /// when its text is non-empty, and otherwise a non-empty cell value is required.
    /// </summary>
    private static bool IsCellUsed(Cell cell)
    {
        if (cell.CellFormula is not null)
        {
            return true;
        }

        if (cell.InlineString is not null)
        {
            return !string.IsNullOrEmpty(cell.InlineString.InnerText);
        }

        return cell.CellValue is not null && !string.IsNullOrEmpty(cell.CellValue.InnerText);
    }

    /// <summary>
    /// Writes or clears every column from A to Y except N. Clearing H, I, M and R stops an existing
    /// row from keeping old values in those cells.
    /// </summary>
    private static void WriteRow(
        SheetData sheetData,
        int rowIndex,
        int no,
        BatchAnalysisItem item,
        WorkbookStylesPart stylesPart,
        Dictionary<FindingCategory, uint> categoryStyleCache,
        ref uint? mailLogDateStyleCache,
        ExcelTimestamp timestamp,
        Dictionary<uint, uint> receivedRecordStyleCache)
    {
        var row = GetOrCreateRow(sheetData, rowIndex);
        var mailData = item.Outcome.Result?.MailData;
        var findings = item.Outcome.Result?.Findings ?? Array.Empty<AnalysisFinding>();
        // Only Success and PartialSuccess count as analyzable. For any other status, column V
        // shows 判定不能 and column O shows 要確認.
        var analyzable = item.Outcome.Status is MailAnalysisStatus.Success or MailAnalysisStatus.PartialSuccess;

        // A：No
        SetCellValue(row, $"A{rowIndex}", no.ToString(CultureInfo.InvariantCulture), CellValues.Number);
        // B：受信日時（Excel の日付セルとして、書式つきで出す。
        // 受信記録由来なら別の書式にして分かるようにする）
        SetMailLogDateOrClear(row, $"B{rowIndex}", timestamp.JapanTime, stylesPart, ref mailLogDateStyleCache);
        // The receive-record style is applied after the date style is set, so it replaces the
        // ordinary date format on that cell.
        if (timestamp.FromReceivedRecord)
        {
            ApplyReceivedRecordStyle(row, $"B{rowIndex}", stylesPart, receivedRecordStyleCache);
        }
        // C：差出人名
        SetTextOrClear(row, $"C{rowIndex}", mailData?.DisplayName);
        // D：メールアドレス
        SetTextOrClear(row, $"D{rowIndex}", mailData?.FromAddress);
        // E：Reply-To
        SetTextOrClear(row, $"E{rowIndex}", mailData?.ReplyTo);
        // F：Return-Path
        SetTextOrClear(row, $"F{rowIndex}", mailData?.ReturnPath);
        // G：件名
        SetTextOrClear(row, $"G{rowIndex}", mailData?.Subject);
        // H/I：メール内リンク・添付ファイル名（空欄にする）
        ClearCell(row, $"H{rowIndex}");
        ClearCell(row, $"I{rowIndex}");
        // J/K/L：SPF/DKIM/X-Mailer
        SetTextOrClear(row, $"J{rowIndex}", mailData?.SpfResult);
        SetTextOrClear(row, $"K{rowIndex}", mailData?.DkimResult);
        SetTextOrClear(row, $"L{rowIndex}", mailData?.XMailer);
        // M：Subject-Analyze（空欄）
        ClearCell(row, $"M{rowIndex}");
        // O：要確認事項(ブランド)
        SetTextOrClear(row, $"O{rowIndex}", MapBrandSuspicion(findings, analyzable));
        // P：抽出ドメイン
        SetTextOrClear(row, $"P{rowIndex}", mailData?.ExtractedDomains is { Count: > 0 } extractedDomains
            ? string.Join(", ", extractedDomains)
            : null);
        // Q：要確認事項
        SetTextOrClear(row, $"Q{rowIndex}", SummarizeFindings(findings));
        // R：空欄にする（色付けカテゴリは Y 列に出す）
        ClearCell(row, $"R{rowIndex}");
        // S：分析レポート一致度（未判定で初期化する）
        SetTextOrClear(row, $"S{rowIndex}", "未判定");
        // T：分析レポート一致部分
        SetTextOrClear(row, $"T{rowIndex}", BuildEvidenceSource(item));
        // U：Message-ID
        SetTextOrClear(row, $"U{rowIndex}", mailData?.MessageId);
        // V：総合判定結果
        SetTextOrClear(row, $"V{rowIndex}", MapAttentionLevelDisplay(item.Outcome, analyzable));
        // W：処理ステータス
        SetTextOrClear(row, $"W{rowIndex}", BuildStatusLabel(item.Outcome.Status));
        // X：宛先
        SetTextOrClear(row, $"X{rowIndex}", BuildToAddressList(mailData));
        // Y：色付けカテゴリ
        var categoryText = BuildCategorySummary(findings);
        // The category used for the fill colour is picked by CategoryColorPriority. Its style
        // index is looked up in, or added to, categoryStyleCache so that each category creates its
        // style only once.
        var primaryCategory = GetPrimaryCategory(findings);
        var categoryStyle = primaryCategory is { } cat
            ? GetOrCreateCategoryFillStyleIndex(stylesPart, cat, categoryStyleCache)
            : (uint?)null;
        SetCategoryCell(row, $"Y{rowIndex}", categoryText, categoryStyle);
    }

    /// <summary>
    /// Each recipient contributes its address, or its display name when the address is null. Empty
    /// values are dropped, and the method returns null when nothing remains.
    /// </summary>
    private static string? BuildToAddressList(CommonMailData? mailData)
    {
        if (mailData?.ToAddresses is not { Count: > 0 } toAddresses)
        {
            return null;
        }

        var values = toAddresses
            .Select(a => a.Address ?? a.DisplayName)
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        return values.Count > 0 ? string.Join("; ", values) : null;
    }

    /// <summary>
    /// Info findings are excluded and each category appears once, in enum order. Two findings of
    /// the same category plus one of another give two labels joined by ", ".
    /// </summary>
    private static string? BuildCategorySummary(IReadOnlyList<AnalysisFinding> findings)
    {
        var labels = findings
            .Where(f => f.Severity != FindingSeverity.Info)
            .Select(f => FindingCategoryClassifier.Classify(f.RuleId))
            .Distinct()
            .OrderBy(c => (int)c)
            .Select(FindingCategoryClassifier.DisplayLabel)
            .ToList();

        return labels.Count > 0 ? string.Join(", ", labels) : null;
    }

    /// <summary>
    /// The first category in CategoryColorPriority that appears among the non-Info findings wins.
    /// The result is null when there are no such findings.
    /// </summary>
    private static FindingCategory? GetPrimaryCategory(IReadOnlyList<AnalysisFinding> findings)
    {
        var present = findings
            .Where(f => f.Severity != FindingSeverity.Info)
            .Select(f => FindingCategoryClassifier.Classify(f.RuleId))
            .ToHashSet();

        foreach (var candidate in CategoryColorPriority)
        {
            if (present.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Any value not listed maps to 不明.
    /// </summary>
    private static string MapPrimaryClassificationDisplay(PrimaryClassification classification) => classification switch
    {
        PrimaryClassification.OwnCompanyImpersonationSuspected => "自社・社員なりすまし疑い",
        PrimaryClassification.PartnerImpersonationSuspected => "取引先なりすまし疑い",
        PrimaryClassification.BrandImpersonationSuspected => "有名企業・ブランド偽装疑い",
        PrimaryClassification.AccountCompromiseSuspected => "アカウント侵害・BEC疑い",
        PrimaryClassification.OtherSuspiciousMailSuspected => "その他の要確認事項",
        PrimaryClassification.NoNotableFindings => "目立った所見なし",
        PrimaryClassification.ServerSpamJudged => "迷惑メール判定のみ",
        _ => "不明"
    };

    /// <summary>
    /// V列「総合判定結果」に出す表示値。
    /// </summary>
    private static string MapAttentionLevelDisplay(MailAnalysisOutcome outcome, bool analyzable)
    {
        if (!analyzable)
        {
            return "判定不能";
        }

        // Reached only for Success or PartialSuccess, where the attention level is read from the
        // result.
        return MapAttentionLevelDisplay(outcome.Result!.AttentionLevel);
    }

    private static string MapAttentionLevelDisplay(AttentionLevel level) => level switch
    {
        AttentionLevel.None => "色なし",
        AttentionLevel.Caution => "黄色",
        AttentionLevel.Warning => "オレンジ",
        AttentionLevel.HighWarning => "赤",
        _ => "判定不能"
    };

    /// <summary>
    /// Column O shows あり when any finding, of any severity, has one of the two brand rule IDs.
    /// </summary>
    private static string MapBrandSuspicion(IReadOnlyList<AnalysisFinding> findings, bool analyzable)
    {
        if (!analyzable)
        {
            return "要確認";
        }

        var ruleIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "BRAND_SENDER_DOMAIN_MISMATCH",
            "BRAND_LINK_DOMAIN_MISMATCH"
        };
        return findings.Any(f => ruleIds.Contains(f.RuleId)) ? "あり" : "なし";
    }
}
