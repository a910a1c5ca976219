using MailAnalyzer.Core.Models;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 結果一覧の「表示1行」。表示済み文字列に加え、列クリックで再分析せずに並べ替えるための
/// 比較キーを持つ。比較は数値・時刻へ変換した値で
/// 行うため、表示文字列には依存しない。文字列キーは分析時に正規化したもの
/// （<see cref="Core.Storage.ComparisonValueNormalizer.NormalizeAddress"/>）かサニタイズ済みのみ。
/// </summary>
/// <param name="SourceIndex">元の分析結果一覧上のインデックス。</param>
/// <param name="Cells">表示列。順序は一覧ヘッダーと対応する。</param>
/// <param name="BackColor">状態の行色。</param>
/// <param name="StatusKey">状態キー。</param>
/// <param name="AttentionKey">要確認度キー。要確認度を持たない行は <c>null</c>。</param>
/// <param name="ReceivedAtUtcKey">日時キー（<see cref="MailAnalyzer.Core.MailTime.MailTimestamp"/> 由来）。</param>
/// <param name="ToKey">宛先キー。空欄行は <c>null</c>。</param>
/// <param name="DisplayNameKey">表示名キー。空欄行は <c>null</c>。</param>
/// <param name="FromKey">From キー。空欄行は <c>null</c>。</param>
/// <param name="SubjectKey">件名キー。空欄行は <c>null</c>。</param>
public sealed record ResultListRow(
    int SourceIndex,
    IReadOnlyList<string> Cells,
    Color BackColor,
    MailAnalysisStatus StatusKey,
    AttentionLevel? AttentionKey,
    DateTimeOffset? ReceivedAtUtcKey,
    string? ToKey,
    string? DisplayNameKey,
    string? FromKey,
    string? SubjectKey);
