/*
 * Builds one result-list row per batch analysis item, made of seven display strings and typed sort
 * keys taken from the same mail data, so the sorter never has to parse cell text. CreateRows keeps
 * the input order and gives each row its list position as SourceIndex. When no resolver is passed,
 * the Date-header-only resolver is used. Items without a result or mail data get empty cells and
 * null keys, and those keys count as missing when sorting.
 */
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 分析結果から結果一覧の行（<see cref="ResultListRow"/>）を組み立てる表示変換層。
/// 結果一覧の列の意味を1つに保つため、行の生成を専用クラスに切り出している。
/// </summary>
public static class AnalysisResultListPresenter
{
    /// <summary>
    /// Shown in the To column when no recipient has a non-blank address or display name.
    /// </summary>
    public const string EmptyToLabel = "(空欄)";

    /// <summary>分析結果一覧（<see cref="BatchAnalysisItem"/>）の順に、結果一覧の行を作る。</summary>
    public static IReadOnlyList<ResultListRow> CreateRows(
        IReadOnlyList<BatchAnalysisItem> items,
        MailTimestampResolver? timestampResolver = null) =>
        items.Select((item, index) => CreateRow(index, item, timestampResolver)).ToList();

    public static ResultListRow CreateRow(
        int sourceIndex, BatchAnalysisItem item, MailTimestampResolver? timestampResolver = null)
    {
        var view = AnalysisResultPresenter.Present(item.Outcome);
        var result = item.Outcome.Result;
        var mailData = result?.MailData;
        // Left null when there is no mail data, which gives an empty date cell and a null time
        // key.
        var timestamp = mailData is null ? null : (timestampResolver ?? MailTimestampResolver.DateHeaderOnly).Resolve(mailData);

        // Cell order must match the list header order, because cells are placed by position. The
        // attention cell shows "ー" when the level is not meaningful.
        var cells = new[]
        {
            view.StatusLabel,
            view.AttentionLevelIsMeaningful ? view.AttentionLevelLabel : "ー",
            timestamp is null ? "" : JapanTime.Format(timestamp, "yyyy/MM/dd HH:mm"),
            mailData is null ? "" : FormatTo(mailData.ToAddresses),
            mailData?.DisplayName ?? "",
            mailData?.FromAddress ?? "",
            mailData?.Subject ?? "",
        };

        // AttentionKey is nulled under the same condition as the "ー" cell. The time key is
        // converted to UTC so that rows with different offsets compare on the same scale.
        return new ResultListRow(
            SourceIndex: sourceIndex,
            Cells: cells,
            BackColor: view.StatusBackColor,
            StatusKey: item.Outcome.Status,
            AttentionKey: view.AttentionLevelIsMeaningful ? result?.AttentionLevel : null,
            ReceivedAtUtcKey: timestamp?.Value?.ToUniversalTime(),
            ToKey: mailData is null ? null : ToSortKey(mailData.ToAddresses),
            DisplayNameKey: NullIfBlank(mailData?.DisplayName),
            FromKey: ComparisonValueNormalizer.NormalizeAddress(mailData?.FromAddress),
            SubjectKey: NullIfBlank(mailData?.Subject));
    }

    /// <summary>
    /// 結果一覧の「宛先」列の表示文字列。複数件のときは先頭の1件に「他n件」を付ける。
    /// </summary>
    public static string FormatTo(IReadOnlyList<MailAddressInfo> toAddresses)
    {
        // Each recipient contributes its address, or its display name if the address is blank;
        // recipients blank in both are dropped.
        var names = toAddresses
            .Select(a => NullIfBlank(a.Address) ?? NullIfBlank(a.DisplayName))
            .Where(s => s is not null)
            .ToList();
        if (names.Count == 0) return EmptyToLabel;
        // The suffix counts every recipient, including dropped blank ones. For example, with three
        // recipients where the first is blank, the result is "b@x 他2件", with b@x coming from the
        // second recipient.
        return toAddresses.Count <= 1 ? names[0]! : $"{names[0]} 他{toAddresses.Count - 1}件";
    }

    /// <summary>宛先列のソートキー。先頭宛先をメールアドレスの正規化値 → なければ表示名の trim + 小文字で作る。</summary>
    private static string? ToSortKey(IReadOnlyList<MailAddressInfo> toAddresses)
    {
        // Skips leading recipients that are blank in both fields, matching how FormatTo picks the
        // shown name.
        var first = toAddresses.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Address) || !string.IsNullOrWhiteSpace(a.DisplayName));
        if (first is null) return null;
        // Uses the normalized address when there is one; otherwise the display name is trimmed and
        // lowercased, so "Bob " and "bob" get the same key.
        return ComparisonValueNormalizer.NormalizeAddress(first.Address) ?? first.DisplayName!.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Whitespace-only values become null, so they count as missing and go to the end of a sort.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
