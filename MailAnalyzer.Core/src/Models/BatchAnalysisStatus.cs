namespace MailAnalyzer.Core.Models;

/// <summary>
/// バッチ解析の状態。
/// </summary>
public enum BatchAnalysisStatus
{
    Completed,
    /// <summary>
    /// The whole batch is refused when the file count exceeds the limit.
    /// </summary>
    RejectedTooManyFiles,
}
