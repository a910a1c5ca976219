/*
 * Flags a Header-From domain that is not aligned with the SPF mail-from domain or the DKIM signing
 * domain, but only when a DMARC result is present and is not "pass". The From domain is extracted
 * once and then checked against each authenticated domain on its own. A message can therefore
 * yield zero, one or two Caution findings. Each is worth 10 Authentication points and shares the
 * impact group defined by AuthenticationResultSeverityRule.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

public sealed class AuthFromAlignmentRule : IAnalysisRule
{
    public const string SpfMisalignmentId = "AUTH_FROM_SPF_MISALIGNMENT";
    public const string DkimMisalignmentId = "AUTH_FROM_DKIM_MISALIGNMENT";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        // A missing DMARC result stops the rule, and so does "pass" in any casing; values such as
        // "fail" or "none" let it continue.
        if (!HasNonPassDmarcEvidence(mailData.DmarcResult))
        {
            yield break;
        }

        var fromDomain = DomainUtility.ExtractDomainFromAddress(mailData.FromAddress);
        if (fromDomain is null)
        {
            yield break;
        }

        // A null SPF domain leaves nothing to compare, and only an explicit false from
        // AreDomainsAligned emits the finding.
        if (mailData.SpfMailFromDomain is not null
            && DomainUtility.AreDomainsAligned(fromDomain, mailData.SpfMailFromDomain) == false)
        {
            yield return new AnalysisFinding(
                SpfMisalignmentId,
                FindingSeverity.Caution,
                "表示上の送信者とSPFが認証した送信元が一致しません",
                "Header-From(表示上の送信者ドメイン)と、SPFが実際に認証したsmtp.mailfromのドメインが異なります。SPF自体がpassであっても、それは表示されている送信者としての認証ではありません。DMARCもpassしていないため、あわせて確認してください。",
                $"Header-From domain = {fromDomain} / SPF smtp.mailfrom domain = {mailData.SpfMailFromDomain} / DMARC = {mailData.DmarcResult ?? "不明"}",
                Category: "Auth",
                ImpactGroup: AuthenticationResultSeverityRule.AuthImpactGroup,
                ScoreCategory: RiskCategory.Authentication,
                ScorePoints: 10);
        }

        if (mailData.DkimSignatureDomain is not null
            && DomainUtility.AreDomainsAligned(fromDomain, mailData.DkimSignatureDomain) == false)
        {
            yield return new AnalysisFinding(
                DkimMisalignmentId,
                FindingSeverity.Caution,
                "表示上の送信者とDKIM署名のドメインが一致しません",
                "Header-From(表示上の送信者ドメイン)と、DKIM署名(header.d)のドメインが異なります。DKIM自体がpassであっても、それは表示されている送信者としての署名ではありません。DMARCもpassしていないため、あわせて確認してください。",
                $"Header-From domain = {fromDomain} / DKIM header.d domain = {mailData.DkimSignatureDomain} / DMARC = {mailData.DmarcResult ?? "不明"}",
                Category: "Auth",
                ImpactGroup: AuthenticationResultSeverityRule.AuthImpactGroup,
                ScoreCategory: RiskCategory.Authentication,
                ScorePoints: 10);
        }
    }

    /// <summary>
    /// Null counts as no evidence, so a message without a DMARC result never triggers the alignment
    /// findings.
    /// </summary>
    private static bool HasNonPassDmarcEvidence(string? dmarcResult) =>
        dmarcResult is not null && !string.Equals(dmarcResult, "pass", StringComparison.OrdinalIgnoreCase);
}
