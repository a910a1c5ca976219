/*
 * Turns findings into a risk score. It adds up ScorePoints per RiskCategory, caps each category's
 * sum and totals the capped values. Findings without a category or with zero or negative points
 * add nothing.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Analysis;

public static class RiskScoreCalculator
{
    public static readonly IReadOnlyDictionary<RiskCategory, int> DefaultCategoryCaps =
        new Dictionary<RiskCategory, int>
        {
            [RiskCategory.Identity] = 35,
            [RiskCategory.Authentication] = 20,
            [RiskCategory.Routing] = 15,
            [RiskCategory.LinkChannel] = 25,
            [RiskCategory.RequestContent] = 35,
            [RiskCategory.Attachment] = 25,
        };

    public static RiskScore Calculate(IReadOnlyList<AnalysisFinding> findings) =>
        Calculate(findings, DefaultCategoryCaps);

    public static RiskScore Calculate(
        IReadOnlyList<AnalysisFinding> findings,
        IReadOnlyDictionary<RiskCategory, int> categoryCaps)
    {
        var rawScores = new Dictionary<RiskCategory, int>();

        foreach (AnalysisFinding finding in findings)
        {
            if (finding.ScoreCategory is not { } category)
            {
                continue;
            }

            if (finding.ScorePoints <= 0)
            {
                continue;
            }

            // Example: Routing findings worth 10, 8 and 5 give a raw 23, which the default cap
            // cuts to 15.
            rawScores[category] = rawScores.GetValueOrDefault(category) + finding.ScorePoints;
        }

        var cappedByCategory = new Dictionary<RiskCategory, int>();
        // Every enum member gets an entry, zero included, so consumers can index any category. A
        // category missing from the caps is left uncapped.
        foreach (RiskCategory category in Enum.GetValues<RiskCategory>())
        {
            int raw = rawScores.GetValueOrDefault(category);
            int cap = categoryCaps.GetValueOrDefault(category, int.MaxValue);
            cappedByCategory[category] = Math.Min(raw, cap);
        }

        // The total is the sum of capped values, so one category can add no more than its cap:
        // capped Routing 15 plus Authentication 12 gives 27.
        int total = cappedByCategory.Values.Sum();
        return new RiskScore(cappedByCategory, total);
    }
}
