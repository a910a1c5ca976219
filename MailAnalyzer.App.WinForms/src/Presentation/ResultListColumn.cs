/*
 * The columns of the analysis result list, from status and attention level through to subject.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>解析結果一覧の列。</summary>
public enum ResultListColumn
{
    Status,
    Attention,
    ReceivedAt,
    To,
    DisplayName,
    From,
    Subject
}
