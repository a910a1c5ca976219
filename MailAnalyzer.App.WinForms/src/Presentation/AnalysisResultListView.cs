/*
 * Keeps the latest rows and the current sort state, and rebuilds DisplayRows whenever either one
 * changes; the source rows themselves are never reordered. SourceIndexAt and DisplayIndexOf
 * translate between grid positions and analysis list positions, so a selection can follow its row
 * after sorting.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 結果一覧の並べ替え対応表示層。
/// 分析結果一覧そのものは並べ替えず、表示行の順だけを保持する。並べ替えの列定義・比較は
/// <see cref="AnalysisResultListSorter"/>、表示文字列・比較キーは
/// <see cref="AnalysisResultListPresenter"/> に置く。
/// </summary>
public sealed class AnalysisResultListView
{
    private IReadOnlyList<ResultListRow> _sourceRows = Array.Empty<ResultListRow>();

    public ResultListSortState SortState { get; private set; } = ResultListSortState.AnalysisOrder;

    /// <summary>現在の並び順での表示行（<see cref="SourceIndexAt"/> も参照）。</summary>
    public IReadOnlyList<ResultListRow> DisplayRows { get; private set; } = Array.Empty<ResultListRow>();

    /// <summary>分析結果一覧（<see cref="ResultListRow.SourceIndex"/> 付きの行）を差し替える。並び順状態は保つ。</summary>
    public void SetRows(IReadOnlyList<ResultListRow> rows)
    {
        _sourceRows = rows;
        // The existing sort state is applied, so new rows appear in the order the user last chose.
        DisplayRows = AnalysisResultListSorter.Sort(_sourceRows, SortState);
    }

    /// <summary>列ヘッダークリック。分析結果一覧には触れず、表示行の順だけを指定された順へ更新する。</summary>
    public void ToggleSort(ResultListColumn column)
    {
        // The new state replaces the old one before sorting, so HeaderText and DisplayRows agree.
        SortState = SortState.Toggle(column);
        DisplayRows = AnalysisResultListSorter.Sort(_sourceRows, SortState);
    }

    /// <summary>
    /// 一覧の現在の表示行 <paramref name="displayIndex"/> を、分析結果一覧上のインデックス
    /// <see cref="ResultListRow.SourceIndex"/> へ解決する。範囲外なら −1。
    /// </summary>
    public int SourceIndexAt(int displayIndex)
    {
        // Returns -1 for negative or too-large positions, such as when nothing is selected.
        if (displayIndex < 0 || displayIndex >= DisplayRows.Count)
            return -1;

        return DisplayRows[displayIndex].SourceIndex;
    }

    /// <summary>
    /// 分析結果一覧上のインデックス <paramref name="sourceIndex"/> に対応する現在の表示行を引く
    /// （選択を、並べ替え後の表示行へ戻す際に使う）。見つからなければ −1。
    /// </summary>
    public int DisplayIndexOf(int sourceIndex)
    {
        // Linear scan that returns the first match. Rows from CreateRows have unique SourceIndex
        // values, so there is at most one match.
        for (var i = 0; i < DisplayRows.Count; i++)
        {
            if (DisplayRows[i].SourceIndex == sourceIndex)
                return i;
        }
        return -1;
    }
}
