/*
 * Combines the two brand base findings into one Warning. It takes the brand named by the sender
 * finding, looks that name up in the company profile, and checks the message's extracted domains
 * against that brand's trusted list.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// Raises a Warning finding only when both brand base rules fired and no extracted domain lies under
/// the claimed brand's trusted domains.
/// </summary>
public sealed class BrandImpersonationCompositeRule : ICompositeRule
{
    public const string Id = "COMPOSITE_BRAND_IMPERSONATION";

    public IEnumerable<AnalysisFinding> Evaluate(
        CommonMailData mailData,
        IReadOnlyList<AnalysisFinding> baseFindings,
        AnalysisContext context)
    {
        // Only the first sender finding is used, and its TargetName selects the brand; the link
        // finding only has to exist.
        var senderFinding = baseFindings.FirstOrDefault(f => f.RuleId == BrandSenderDomainMismatchRule.Id);
        var hasLinkFinding = baseFindings.Any(f => f.RuleId == BrandLinkDomainMismatchRule.Id);

        if (senderFinding is null || !hasLinkFinding)
        {
            yield break;
        }

        var brands = context.CompanyProfile?.Brands ?? Array.Empty<BrandDefinition>();
        if (brands.Count == 0)
        {
            yield break;
        }

        // An ordinal, case-sensitive match against the name the sender rule copied from its
        // profile; if the profile here lacks that brand, the rule ends.
        var brand = brands.FirstOrDefault(b => string.Equals(b.Name, senderFinding.TargetName, StringComparison.Ordinal));
        if (brand is null || brand.TrustedDomains.Count == 0)
        {
            yield break;
        }

        // One trusted domain anywhere in ExtractedDomains suppresses the Warning. For example,
        // extracted [a.test, shop.example] with trusted [shop.example] yields nothing. An empty
        // list passes this check.
        if (mailData.ExtractedDomains.Any(d => brand.TrustedDomains.Any(trusted => DomainUtility.MatchesOrIsSubdomainOf(d, trusted))))
        {
            yield break;
        }

        yield return new AnalysisFinding(
            Id,
            FindingSeverity.Warning,
            "ブランド偽装の疑いがある複数の不整合を検出しました",
            $"表示名は「{brand.Name}」を名乗っていますが、送信元アドレスが公式ドメインと一致しないうえ、本文中の誘導先にも公式ドメインが1件も含まれていません。表示名・送信元・誘導先という独立した複数の証拠が同時に不整合であるため、ブランド偽装(フィッシング等)の疑いが高まります。",
            $"名乗り: {brand.Name} / 誘導先ドメイン: {string.Join(", ", mailData.ExtractedDomains)}",
            Category: "Interaction",
            TargetName: brand.Name);
    }
}
