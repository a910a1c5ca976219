namespace MailAnalyzer.Core.Models;

/// <summary>
/// Result of a batch analysis: the overall status, the per-file items, the requested
/// file count, the allowed maximum, and an optional message.
/// </summary>
public sealed record BatchAnalysisResult(
    BatchAnalysisStatus Status,
    IReadOnlyList<BatchAnalysisItem> Items,
    int RequestedCount,
    int MaxAllowed,
    string? Message);
