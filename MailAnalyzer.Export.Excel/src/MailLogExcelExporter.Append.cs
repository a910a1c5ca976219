using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Export.Excel;

/// <summary>
/// 一括解析の結果を既存ブックの3シートへ追記する入口と、各シートの列構成。
/// </summary>
public sealed partial class MailLogExcelExporter
{
    private const string SheetName = "メール受信ログ";
    private const string RecipientAnalysisSheetName = "宛先分析データ";
    private const string RecipientSummarySheetName = "宛先別集計";
    private const string UnknownRecipientLabel = "(宛先なし)";
    private const double RecipientColumnWidth = 36;
    private const int MaxExcelRow = 1_048_576;

    /// <summary>受信記録(信頼済み Received)由来の日時に付ける書式。Date ヘッダー由来と見分けるため。</summary>
    private const string ReceivedRecordFormatCode = "yyyy/mm/dd hh:mm\"(受信記録)\"";

    private static readonly TimeSpan JapanOffset = TimeSpan.FromHours(9);

    /// <summary>「メール受信ログ」8行目の見出し。先頭 <see cref="LegacyColumnCount"/> 列(A〜W)が従来の列で、X・Y は後から加えた列。</summary>
    private static readonly (string ColumnLetter, string Header)[] Columns =
    [
        ("A", "No"), ("B", "受信日時"), ("C", "差出人名"), ("D", "メールアドレス"), ("E", "Reply-To"), ("F", "Return-Path"),
        ("G", "件名"), ("H", "メール内リンク"), ("I", "添付ファイル名"), ("J", "SPF"), ("K", "DKIM"), ("L", "X-Mailer"),
        ("M", "Subject-Analyze"), ("N", "備考"), ("O", "要確認事項(ブランド)"), ("P", "抽出ドメイン"), ("Q", "要確認事項"),
        ("R", "カテゴリ"), ("S", "分析レポート一致度"), ("T", "分析レポート一致部分"), ("U", "Message-ID"),
        ("V", "総合判定結果"), ("W", "処理ステータス"), ("X", "宛先"), ("Y", "色付けカテゴリ"),
    ];

    private const int LegacyColumnCount = 23;

    private static readonly (string ColumnLetter, string Header)[] RecipientAnalysisColumns =
    [
        ("A", "Message-ID"), ("B", "受信日時"), ("C", "宛先アドレス"), ("D", "宛先表示名"), ("E", "差出人アドレス"),
        ("F", "差出人名"), ("G", "件名"), ("H", "総合判定結果"), ("I", "リスクスコア"), ("J", "主分類"),
        ("K", "色付けカテゴリ"), ("L", "要確認事項"),
    ];

    private static readonly (string ColumnLetter, string Header)[] RecipientSummaryColumns =
    [
        ("A", "宛先アドレス"), ("B", "受信件数"), ("C", "黄色"), ("D", "オレンジ"), ("E", "赤"), ("F", "なりすまし"),
        ("G", "認証"), ("H", "BEC・アカウント侵害"), ("I", "URL"), ("J", "最新受信日時"),
    ];

    private static readonly HashSet<string> ColumnLetterSet = [.. Columns.Select(c => c.ColumnLetter)];
    private static readonly HashSet<string> RecipientAnalysisColumnLetterSet = [.. RecipientAnalysisColumns.Select(c => c.ColumnLetter)];
    private static readonly HashSet<string> RecipientSummaryColumnLetterSet = [.. RecipientSummaryColumns.Select(c => c.ColumnLetter)];

    /// <summary>「宛先別集計」の注意度列の見出し色(塗り, 文字)。画面の注意度の色に合わせる。</summary>
    private static readonly (string Letter, (string Fill, string Font) Colors)[] AttentionLevelHeaderColors =
    [
        ("C", ("FFEB3B", "000000")),
        ("D", ("FF9800", "000000")),
        ("E", ("E53935", "FFFFFF")),
    ];

    /// <summary>行の色に使うカテゴリの優先順(先にあるものほど重い)。色は画面の確認ポイントのカテゴリ色と同じ。</summary>
    private static readonly FindingCategory[] CategoryColorPriority =
    [
        FindingCategory.Bec, FindingCategory.Impersonation, FindingCategory.Url, FindingCategory.Authentication,
        FindingCategory.Intent, FindingCategory.Information,
    ];

    private static readonly Dictionary<FindingCategory, string> CategoryFillHexColors = new()
    {
        [FindingCategory.Impersonation] = "E8EAF6",
        [FindingCategory.Authentication] = "F3E5F5",
        [FindingCategory.Intent] = "E3F2FD",
        [FindingCategory.Url] = "E0F2F1",
        [FindingCategory.Bec] = "ECEFF1",
        [FindingCategory.Information] = "F5F5F5",
    };

    private static readonly Dictionary<FindingCategory, string> CategoryFontHexColors = new()
    {
        [FindingCategory.Impersonation] = "283593",
        [FindingCategory.Authentication] = "6A1B9A",
        [FindingCategory.Intent] = "1565C0",
        [FindingCategory.Url] = "00695C",
        [FindingCategory.Bec] = "37474F",
        [FindingCategory.Information] = "616161",
    };

    /// <summary>Excel の組み込み日付・時刻書式の番号(日本語ロケールの分を含む)。</summary>
    private static readonly HashSet<uint> BuiltInDateTimeNumberFormatIds =
        [14, 15, 16, 17, 18, 19, 20, 21, 22, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58];

    internal static readonly AutoFilterTarget MailLogAutoFilter = new(SheetName, 8, "A", "Y");
    internal static readonly AutoFilterTarget RecipientAnalysisAutoFilter = new(RecipientAnalysisSheetName, 1, "A", "L");
    internal static readonly AutoFilterTarget RecipientSummaryAutoFilter = new(RecipientSummarySheetName, 1, "A", "J");

    private readonly MailTimestampResolver _timestampResolver;

    /// <param name="timestampResolver">一覧・詳細と同じ受信日時を出すための解決器。</param>
    public MailLogExcelExporter(MailTimestampResolver timestampResolver)
    {
        _timestampResolver = timestampResolver;
    }

    /// <summary>受信日時を日本時間で返す。信頼済み Received 由来かどうかも返す。</summary>
    private static ExcelTimestamp ResolveExcelTimestamp(MailTimestampResolver resolver, CommonMailData? mailData)
    {
        if (mailData is null)
        {
            return new ExcelTimestamp(null, false);
        }

        var timestamp = resolver.Resolve(mailData);
        return new ExcelTimestamp(
            timestamp.Value?.ToOffset(JapanOffset),
            timestamp.Source == MailTimestampSource.TrustedReceivedHeader);
    }

    /// <summary>
    /// 一括解析の全件を既存ブックへ追記する。「メール受信ログ」に1通1行、「宛先分析データ」に宛先1件1行を加え、
    /// 「宛先別集計」を作り直す。Message-ID(ない場合は受信日時・差出人・件名・宛先)が既存行や同じ一括内と一致するメールは書かない。
    /// </summary>
    public ExcelExportResult AppendBatchResult(string path, BatchAnalysisResult batch)
    {
        if (!File.Exists(path))
        {
            return new ExcelExportResult(ExcelExportStatus.FileNotFound, 0, "指定されたExcelファイルが見つかりません。\n" + path);
        }

        if (batch.Items.Count == 0)
        {
            return new ExcelExportResult(ExcelExportStatus.NoDataToExport, 0, "出力する解析結果がありません。");
        }

        SpreadsheetDocument document;
        var copy = new MemoryStream();
        try
        {
            // 拒否する場合はブックを一切変えないよう、メモリ上の写しに書き、成功したときだけファイルへ書き戻す。
            using (var file = File.Open(path, FileMode.Open, FileAccess.ReadWrite))
            {
                file.CopyTo(copy);
            }

            document = SpreadsheetDocument.Open(copy, true, new OpenSettings { AutoSave = false });
        }
        catch (IOException ex)
        {
            return new ExcelExportResult(ExcelExportStatus.FileLocked, 0,
                "Excelファイルを開けませんでした。Excel等で開いている場合は閉じてから再度お試しください。\n" + ex.Message);
        }

        using (document)
        {
            var workbookPart = document.WorkbookPart;
            var sheet = workbookPart?.Workbook?.Descendants<Sheet>().FirstOrDefault(s => s.Name?.Value == SheetName);
            if (workbookPart is null || sheet?.Id?.Value is null
                || workbookPart.GetPartById(sheet.Id.Value) is not WorksheetPart worksheetPart
                || worksheetPart.Worksheet?.GetFirstChild<SheetData>() is not { } sheetData)
            {
                return new ExcelExportResult(ExcelExportStatus.SheetNotFound, 0, $"シート「{SheetName}」が見つかりません。");
            }

            var sharedStrings = workbookPart.SharedStringTablePart;
            MigrateRecipientColumnHeadersIfNeeded(sheetData, sharedStrings!);
            if (VerifyHeaderGeneric(sheetData, sharedStrings, 8, Columns, SheetName) is { } headerError)
            {
                return new ExcelExportResult(ExcelExportStatus.HeaderMismatch, 0, headerError);
            }

            var stylesPart = EnsureStylesPart(workbookPart);
            var analysis = GetOrCreateRecipientAnalysisSheetData(workbookPart, sharedStrings!);
            var summary = GetOrCreateRecipientSummarySheetData(workbookPart, sharedStrings, stylesPart);
            foreach (var (outcome, message) in new[] { (analysis.Outcome, analysis.ErrorMessage), (summary.Outcome, summary.ErrorMessage) })
            {
                if (outcome != RecipientSheetOutcome.Ready)
                {
                    var status = outcome == RecipientSheetOutcome.HeaderMismatch ? ExcelExportStatus.HeaderMismatch : ExcelExportStatus.SheetNotFound;
                    return new ExcelExportResult(status, 0, message);
                }
            }

            // 重複判定: Message-ID は既存行と一括内、Message-ID がなければ4項目の一致。
            var existingIds = CollectExistingMessageIds(sheetData, sharedStrings!);
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            var existingNoIdRows = CollectExistingNoMessageIdRows(sheetData, sharedStrings!);
            var seenNoIdKeys = new HashSet<string>(StringComparer.Ordinal);
            var decisions = new List<(BatchAnalysisItem Item, DuplicateReason Reason)>();
            int contentMatchCount = 0, undecidableCount = 0;
            foreach (var item in batch.Items)
            {
                var mailData = item.Outcome.Result?.MailData;
                var reason = ClassifyDuplicate(mailData?.MessageId, existingIds, seenIds);
                if (reason == DuplicateReason.None && mailData is not null && string.IsNullOrWhiteSpace(mailData.MessageId))
                {
                    if (BuildNoMessageIdKey(_timestampResolver, mailData) is not { } key)
                    {
                        undecidableCount++;
                    }
                    else if (existingNoIdRows.Any(r => r.Matches(key)) || !seenNoIdKeys.Add(key.BatchKey))
                    {
                        reason = DuplicateReason.ContentMatch;
                        contentMatchCount++;
                    }
                }

                decisions.Add((item, reason));
            }

            var toWrite = decisions.Where(d => d.Reason == DuplicateReason.None).Select(d => d.Item).ToList();
            var firstRow = FindLastUsedRow(sheetData) + 1;
            var lastRow = firstRow + toWrite.Count - 1;
            var analysisFirstRow = FindLastUsedRecipientAnalysisRow(analysis.SheetData) + 1;
            var analysisLastRow = analysisFirstRow - 1 + toWrite.Sum(i => Math.Max(1, i.Outcome.Result?.MailData.ToAddresses.Count ?? 0));
            if (lastRow > MaxExcelRow || analysisLastRow > MaxExcelRow)
            {
                return new ExcelExportResult(ExcelExportStatus.NumberLimitReached, 0, "Excelの行数の上限に達するため、追記できません。");
            }

            var categoryStyleCache = new Dictionary<FindingCategory, uint>();
            var receivedRecordStyleCache = new Dictionary<uint, uint>();
            uint? dateStyleCache = null;
            var no = FindMaxValidNo(sheetData, sharedStrings!);
            var rowCursor = firstRow;
            foreach (var item in toWrite)
            {
                WriteRow(sheetData, rowCursor++, ++no, item, stylesPart, categoryStyleCache, ref dateStyleCache,
                    ResolveExcelTimestamp(_timestampResolver, item.Outcome.Result?.MailData), receivedRecordStyleCache);
            }

            SetColumnWidthIfUnset(worksheetPart.Worksheet, 24, RecipientColumnWidth);
            WriteRecipientAnalysisRows(analysis.SheetData, analysisFirstRow, decisions, stylesPart, categoryStyleCache,
                _timestampResolver, receivedRecordStyleCache);
            WriteRecipientSummarySheet(summary.SheetData!, analysis.SheetData, sharedStrings, stylesPart, ref dateStyleCache);

            (AutoFilterTarget Target, WorksheetPart Part, int LastRow)[] filters =
            [
                (MailLogAutoFilter, worksheetPart, lastRow),
                (RecipientAnalysisAutoFilter, analysis.WorksheetPart!, analysisLastRow),
                (RecipientSummaryAutoFilter, summary.WorksheetPart!, FindLastUsedRecipientSummaryRow(summary.SheetData!)),
            ];
            foreach (var (target, part, last) in filters)
            {
                if (WorksheetAutoFilter.Apply(workbookPart, part, target, last) is { } conflict)
                {
                    return new ExcelExportResult(ExcelExportStatus.AutoFilterConflict, 0, conflict);
                }
            }

            var newCount = toWrite.Count(i => i.Outcome.Status is MailAnalysisStatus.Success or MailAnalysisStatus.PartialSuccess);
            var failedCount = toWrite.Count - newCount;
            var duplicateCount = decisions.Count - toWrite.Count;
            try
            {
                foreach (var (_, part, _) in filters)
                {
                    part.Worksheet.Save();
                }

                stylesPart.Stylesheet.Save();
                workbookPart.Workbook.Save();
                document.Dispose();
                File.WriteAllBytes(path, copy.ToArray());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new ExcelExportResult(ExcelExportStatus.SaveFailed, 0, "Excelファイルを保存できませんでした。\n" + ex.Message);
            }

            return new ExcelExportResult(
                ExcelExportStatus.Success,
                toWrite.Count,
                BuildExportResultMessage(newCount, duplicateCount, failedCount, contentMatchCount, undecidableCount),
                newCount,
                duplicateCount,
                failedCount,
                contentMatchCount,
                undecidableCount);
        }
    }
}
