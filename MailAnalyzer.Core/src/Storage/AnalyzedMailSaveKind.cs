/*
 * What a save did: stored a new mail, added or replaced an analysis, or updated the source.
 */
namespace MailAnalyzer.Core.Storage;

/// <summary>
/// 解析済みメールを保存した結果。
/// </summary>
public enum AnalyzedMailSaveKind
{
    NewMail,
    AnalysisAdded,
    AnalysisReplaced,
    SourceUpdated,
}
