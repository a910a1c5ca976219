/*
 * Builds the default list of base analysis rules: a fixed set of individual rules followed by the
 * rules produced by the intent and subject-intent factories.
 */
using MailAnalyzer.Core.Abstractions;

namespace MailAnalyzer.Core.Rules;

public static class DefaultAnalysisRules
{
    public const string RuleSetVersion = "line2a-2026.10";

    public static IReadOnlyList<IAnalysisRule> CreateDefault()
    {
        // A fresh list and fresh rule instances are created on each call, and rules appear in this
        // order followed by the appended ones.
        var rules = new List<IAnalysisRule>
        {
            new ReplyToDomainMismatchRule(),
            new MessagingAppRedirectRule(),
            new ExternalUrlPresenceRule(),
            new AuthenticationResultInfoRule(),
            new AuthenticationResultSeverityRule(),
            new AuthFromAlignmentRule(),
            new LinkDomainMismatchRule(),
            new BrandSenderDomainMismatchRule(),
            new BrandLinkDomainMismatchRule(),
            new UnicodeDirectionControlRule(),
            new ServerSpamVerdictRule()
        };

        rules.AddRange(DefaultIntentRules.CreateDefault());
        rules.AddRange(DefaultSubjectIntentRules.CreateDefault());

        return rules;
    }
}
