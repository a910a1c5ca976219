/*
 * Stores one completed mail analysis as an immutable record, with the rule set version and time it
 * ran, its verdict, its scores and the findings behind them.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

/// <summary>
/// RiskScoreTotal is nullable, so a stored analysis can have no total score.
/// </summary>
public sealed record AnalyzedMailAnalysis(
    string RuleSetVersion,
    DateTimeOffset AnalyzedAtUtc,
    MailAnalysisStatus AnalysisStatus,
    AttentionLevel AttentionLevel,
    PrimaryClassification PrimaryClassification,
    string Target,
    string RecommendedAction,
    int? RiskScoreTotal,
    IReadOnlyDictionary<RiskCategory, int> RiskScoreCategories,
    IReadOnlyList<StoredFinding> Findings);
