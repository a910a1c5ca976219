/*
 * Reorders result rows by the typed keys each row already carries, without re-analysing anything.
 * With no column selected, rows go back to SourceIndex order. Otherwise the chosen column's key is
 * compared first and SourceIndex breaks ties, which makes the result repeatable even though
 * List.Sort is not a stable sort. Missing keys go to the end in both directions, and status is
 * compared by a fixed rank rather than by enum value.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 結果一覧の並べ替え。
/// 分析結果一覧には触れず、行の並びだけを扱う。
/// 再分析を行わず <see cref="ResultListRow"/> の比較キーで並べ替える。
/// </summary>
public static class AnalysisResultListSorter
{
    /// <summary>
    /// 行を並べる。未指定（<c>column</c> が null）なら分析結果一覧の順
    /// （<see cref="ResultListRow.SourceIndex"/> 昇順）。比較は主キー → 元順の順で行うため安定している。
    /// </summary>
    public static IReadOnlyList<ResultListRow> Sort(IReadOnlyList<ResultListRow> rows, ResultListSortState state)
    {
        // A null column means analysis order, with no direction applied.
        if (state.Column is not { } column)
            return rows.OrderBy(r => r.SourceIndex).ToList();

        // Works on a copy, so the caller's list keeps its order.
        var sorted = rows.ToList();
        sorted.Sort((a, b) =>
        {
            var primary = CompareColumn(column, a, b, state.Descending);
            // The tiebreak is always ascending, even when sorting descending, so rows with equal
            // keys stay in analysis order.
            return primary != 0 ? primary : a.SourceIndex.CompareTo(b.SourceIndex);
        });
        return sorted;
    }

    /// <summary>
    /// Null checks in MissingLast happen before Directed is applied, so missing keys stay last
    /// whichever way the sort runs. For example, sorting descending with keys null and 5 still
    /// places 5 first. An unknown column returns 0, leaving only the SourceIndex order.
    /// </summary>
    private static int CompareColumn(ResultListColumn column, ResultListRow a, ResultListRow b, bool descending) =>
        column switch
        {
            ResultListColumn.Status => Directed(StatusOrder(a.StatusKey).CompareTo(StatusOrder(b.StatusKey)), descending),
            ResultListColumn.Attention => MissingLast(a.AttentionKey, b.AttentionKey, (x, y) => x.CompareTo(y), descending),
            ResultListColumn.ReceivedAt => MissingLast(a.ReceivedAtUtcKey, b.ReceivedAtUtcKey, (x, y) => x.UtcDateTime.CompareTo(y.UtcDateTime), descending),
            ResultListColumn.To => MissingLast(a.ToKey, b.ToKey, string.CompareOrdinal, descending),
            ResultListColumn.DisplayName => MissingLast(a.DisplayNameKey, b.DisplayNameKey, CompareText, descending),
            ResultListColumn.From => MissingLast(a.FromKey, b.FromKey, string.CompareOrdinal, descending),
            ResultListColumn.Subject => MissingLast(a.SubjectKey, b.SubjectKey, CompareText, descending),
            _ => 0,
        };

    /// <summary>結果状態の昇順順位: 内部エラー、一部制限あり、非対応形式、解析失敗、解析完了、ファイルなし、その他。</summary>
    public static int StatusOrder(MailAnalysisStatus status) => status switch
    {
        MailAnalysisStatus.InternalError => 0,
        MailAnalysisStatus.PartialSuccess => 1,
        MailAnalysisStatus.UnsupportedFormat => 2,
        MailAnalysisStatus.InputParseFailed => 3,
        MailAnalysisStatus.Success => 4,
        MailAnalysisStatus.FileNotFound => 5,
        _ => 6,
    };

    /// <summary>
    /// Used for display name and subject. To and From keys are already normalized, so plain ordinal
    /// comparison is enough for them.
    /// </summary>
    private static int CompareText(string x, string y) =>
        string.Compare(x, y, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Descending order just flips the sign of the ascending comparison.
    /// </summary>
    private static int Directed(int comparison, bool descending) => descending ? -comparison : comparison;

    /// <summary>欠損を昇順でも降順でも末尾にする（<c>Nullable</c> 型の比較子）。</summary>
    private static int MissingLast<T>(T? x, T? y, Func<T, T, int> compare, bool descending)
        where T : struct =>
        x is null
            ? (y is null ? 0 : 1)
            : y is null
                ? -1
                : Directed(compare(x.Value, y.Value), descending);

    /// <summary>欠損を昇順でも降順でも末尾にする（参照型の比較子）。</summary>
    private static int MissingLast(string? x, string? y, Func<string, string, int> compare, bool descending) =>
        x is null
            ? (y is null ? 0 : 1)
            : y is null
                ? -1
                : Directed(compare(x, y), descending);

    /// <summary>列ヘッダーの表示文字列。並べ替え中の列には向きの記号を付ける。</summary>
    public static string HeaderText(string baseText, ResultListColumn column, ResultListSortState state) =>
        state.Column == column ? baseText + " " + (state.Descending ? "▼" : "▲") : baseText;
}
