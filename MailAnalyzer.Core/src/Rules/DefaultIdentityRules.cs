/*
 * Creates a new list holding one instance each of the two IContextAnalysisRule implementations on
 * every call.
 */
using MailAnalyzer.Core.Abstractions;

namespace MailAnalyzer.Core.Rules;

public static class DefaultIdentityRules
{
    public static IReadOnlyList<IContextAnalysisRule> CreateDefault() =>
    [
        new OwnCompanyImpersonationRule(),
        new PartnerImpersonationRule()
    ];
}
