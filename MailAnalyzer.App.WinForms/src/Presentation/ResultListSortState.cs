namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 結果一覧の並べ替え状態。Column が null なら解析順。同じ列を続けて選ぶと向きが反転する。
/// </summary>
public sealed record ResultListSortState(ResultListColumn? Column, bool Descending)
{
    public static ResultListSortState AnalysisOrder { get; } = new(null, false);

    /// <summary>別の列なら昇順で並べ、並べ替え中の列なら向きを反転する。</summary>
    public ResultListSortState Toggle(ResultListColumn column) =>
        Column == column ? this with { Descending = !Descending } : new ResultListSortState(column, false);
}
