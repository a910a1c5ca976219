/*
 * Stores one finding from a rule as an immutable record: the rule, its severity, its evidence, and
 * the points it adds to a risk category.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

public sealed record StoredFinding(
    string RuleId,
    FindingSeverity Severity,
    FindingCategory FindingCategory,
    string RuleCategory,
    string Title,
    string Description,
    string Evidence,
    string ImpactGroup,
    RiskCategory? ScoreCategory,
    int ScorePoints,
    string TargetName);
