/*
 * Creates new instances of the eight composite rules, which take the base findings as input; the
 * collection expression builds a new list on every call.
 */
using MailAnalyzer.Core.Abstractions;

namespace MailAnalyzer.Core.Rules;

public static class DefaultCompositeRules
{
    public static IReadOnlyList<ICompositeRule> CreateDefault() =>
    [
        new ExecutiveBecCompositeRule(),
        new PartnerBecCompositeRule(),
        new LoginCredentialCompositeRule(),
        new VoteTakeoverCompositeRule(),
        new BrandImpersonationCompositeRule(),
        new SubjectActionCompositeRule(),
        new AuthDmarcBrandCompositeRule(),
        new AuthDmarcCredentialCompositeRule()
    ];
}
