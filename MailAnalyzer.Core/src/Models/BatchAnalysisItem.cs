namespace MailAnalyzer.Core.Models;

/// <summary>
/// One per-file result inside a BatchAnalysisResult. FilePath is the caller-supplied path
/// string verbatim (relative or absolute).
/// </summary>
public sealed record BatchAnalysisItem(string FilePath, MailAnalysisOutcome Outcome);
