/*
 * Pairs a menu kind and title with a loader that runs on every Load call, so each display reads
 * the document again rather than reusing earlier text.
 */
namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 操作メニューに出す入口。種類は窓側が意味を持たせるもので、表示窓は文の内容を解釈しない。
/// </summary>
public sealed class TermsViewerEntry
{
    private readonly Func<TermsViewerContent> _loader;

    internal TermsViewerEntry(TermsViewerEntryKind kind, string title, Func<TermsViewerContent> loader)
    {
        Kind = kind;
        Title = title;
        _loader = loader;
    }

    public TermsViewerEntryKind Kind { get; }

    public string Title { get; }

    /// <summary>
    /// 文を読み込む。一覧を作る時点では読まず、表示するときに最新の状態を読む(文をメモリに常駐させず、入れ替わっても古い文を残さない)。
    /// </summary>
    public TermsViewerContent Load() => _loader();
}
