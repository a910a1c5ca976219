/*
 * Reports when a display name claims a configured brand while the From address's domain is not
 * under any of that brand's trusted domains. It mirrors BrandLinkDomainMismatchRule but checks the
 * sender instead of link targets. Its TargetName is what BrandImpersonationCompositeRule uses to
 * pick the brand.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

public sealed class BrandSenderDomainMismatchRule : IAnalysisRule
{
    public const string Id = "BRAND_SENDER_DOMAIN_MISMATCH";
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

        var fromDomain = DomainUtility.ExtractDomainFromAddress(mailData.FromAddress);
        if (fromDomain is null)
        {
            yield break;
        }

        // A claimed brand whose trusted domains cover the sender is skipped with continue, so a
        // later claimed brand can still produce the finding.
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

            if (brand.TrustedDomains.Any(d => DomainUtility.MatchesOrIsSubdomainOf(fromDomain, d)))
            {
                continue;
            }

            yield return new AnalysisFinding(
                Id,
                FindingSeverity.Caution,
                "表示名と送信元ドメインを確認してください",
                $"表示名は「{brand.Name}」ですが、送信元のドメインは登録された信頼ドメインと一致しません。なりすましの可能性がありますが、これだけで断定するものではありません。",
                $"表示名: {mailData.DisplayName} / 送信元: {mailData.FromAddress ?? "(不明)"} / 登録済み信頼ドメイン({brand.Name}): {string.Join(", ", brand.TrustedDomains)}",
                Category: "Brand",
                ImpactGroup: BrandImpactGroup,
                ScoreCategory: RiskCategory.Identity,
                ScorePoints: 15,
                TargetName: brand.Name);
            // Only the first qualifying brand is reported, so the composite rule always sees a
            // single brand name from this rule.
            yield break;
        }
    }
}
