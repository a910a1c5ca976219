/*
 * Reports when a display name claims a configured brand and the extracted domains include any that
 * fall outside that brand's trusted domains. Brands are tried in profile order, and the rule stops
 * after the first one that yields. It therefore emits at most one Caution finding, worth 15
 * Identity points and tagged with the brand name for composite rules.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

public sealed class BrandLinkDomainMismatchRule : IAnalysisRule
{
    public const string Id = "BRAND_LINK_DOMAIN_MISMATCH";
    /// <summary>
    /// Same value as BrandSenderDomainMismatchRule.BrandImpactGroup, so both brand findings share
    /// one impact group.
    /// </summary>
    public const string BrandImpactGroup = "BRAND_IMPERSONATION";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        if (companyProfile is null || companyProfile.Brands.Count == 0)
        {
            yield break;
        }

        if (string.IsNullOrWhiteSpace(mailData.DisplayName))
        {
            yield break;
        }

        if (mailData.ExtractedDomains.Count == 0)
        {
            yield break;
        }

        foreach (var brand in companyProfile.Brands)
        {
            if (brand.TrustedDomains.Count == 0)
            {
                continue;
            }

            if (!BidiTextAnalyzer.ContainsBrandClaim(mailData.DisplayName, brand.Name))
            {
                continue;
            }

            // Mismatches are deduplicated ignoring case, keeping the first spelling: [bad.test,
            // BAD.test] is listed as just bad.test.
            var mismatchedDomains = mailData.ExtractedDomains
                .Where(linkDomain => !brand.TrustedDomains
                    .Any(trusted => DomainUtility.MatchesOrIsSubdomainOf(linkDomain, trusted)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (mismatchedDomains.Count == 0)
            {
                continue;
            }

            yield return new AnalysisFinding(
                Id,
                FindingSeverity.Caution,
                "表示名と本文中の誘導先ドメインを確認してください",
                $"表示名は「{brand.Name}」ですが、本文中に登録された信頼ドメインと一致しない誘導先ドメインが含まれています。なりすましの可能性がありますが、これだけで断定するものではありません。",
                $"表示名: {mailData.DisplayName} / 信頼ドメインと一致しない誘導先: {string.Join(", ", mismatchedDomains)} / 登録済み信頼ドメイン({brand.Name}): {string.Join(", ", brand.TrustedDomains)}",
                Category: "Brand",
                ImpactGroup: BrandImpactGroup,
                ScoreCategory: RiskCategory.Identity,
                ScorePoints: 15,
                TargetName: brand.Name);
            // Ends enumeration, so a later brand, such as a second spelling of the same brand,
            // cannot add another finding.
            yield break;
        }
    }
}
