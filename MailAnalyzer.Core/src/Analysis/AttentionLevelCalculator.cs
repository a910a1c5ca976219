/*
 * Reduces a list of findings to one attention level. Findings in the same ImpactGroup (or, without
 * one, the same RuleId) count once, at their highest severity. Findings that ServerSpamVerdictRule
 * marks as floor-only are left out of that count, but their presence keeps the result at Caution
 * or above.
 */
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;

namespace MailAnalyzer.Core.Analysis;

public static class AttentionLevelCalculator
{
    public static AttentionLevel Calculate(IReadOnlyList<AnalysisFinding> findings)
    {
        bool floorPresent = findings.Any(ServerSpamVerdictRule.IsFloorOnlyFinding);

        IReadOnlyList<AnalysisFinding> relevantFindings = floorPresent
            ? findings.Where(f => !ServerSpamVerdictRule.IsFloorOnlyFinding(f)).ToList()
            : findings;

        // Grouping stops related findings from stacking: two Caution findings sharing ImpactGroup
        // "X" count as one Caution, while two in different groups give Warning.
        var reducedSeverities = relevantFindings
            .GroupBy(f => f.ImpactGroup ?? f.RuleId)
            .Select(g => g.Max(f => f.Severity))
            .ToList();

        if (reducedSeverities.Any(s => s == FindingSeverity.HighWarning))
        {
            return AttentionLevel.HighWarning;
        }

        if (reducedSeverities.Any(s => s == FindingSeverity.Warning))
        {
            return AttentionLevel.Warning;
        }

        int cautionCount = reducedSeverities.Count(s => s == FindingSeverity.Caution);
        AttentionLevel baseLevel = cautionCount switch
        {
            0 => AttentionLevel.None,
            1 => AttentionLevel.Caution,
            _ => AttentionLevel.Warning,
        };

        // A floor-only finding alone never escalates past Caution; it only lifts None.
        if (baseLevel == AttentionLevel.None && floorPresent)
        {
            return AttentionLevel.Caution;
        }

        return baseLevel;
    }
}
