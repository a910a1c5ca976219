/*
 * Bundles one analyzed mail with its findings, attention level, rule set version and analysis
 * time. Score, target and action default to null, and the classification defaults to
 * NoNotableFindings.
 */
namespace MailAnalyzer.Core.Models;

public sealed record AnalysisResult(
    CommonMailData MailData,
    IReadOnlyList<AnalysisFinding> Findings,
    AttentionLevel AttentionLevel,
    string RuleSetVersion,
    DateTimeOffset AnalyzedAtUtc,
    RiskScore? RiskScore = null,
    PrimaryClassification PrimaryClassification = PrimaryClassification.NoNotableFindings,
    string? Target = null,
    string? RecommendedAction = null);
