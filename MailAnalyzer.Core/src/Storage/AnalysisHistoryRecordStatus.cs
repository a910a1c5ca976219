/*
 * Result of writing to analysis history; NotEligible is separate from Failed.
 */
namespace MailAnalyzer.Core.Storage;

/// <summary>
/// 解析履歴への記録の結果。
/// </summary>
public enum AnalysisHistoryRecordStatus
{
    Saved,
    NotEligible,
    Failed,
}
