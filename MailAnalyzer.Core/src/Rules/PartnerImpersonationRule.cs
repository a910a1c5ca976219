/*
 * Flags mail that names a registered partner company or one of its contacts while the sender's
 * domain is neither an official partner domain nor a subdomain of one. Each enabled partner with
 * at least one official domain is checked separately, so one mail can yield a finding for each
 * partner. The decision rests on the From domain alone. A contradiction with a contact's
 * registered addresses only adds a note to the evidence and never creates a finding by itself.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Identity;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 登録済みの取引先を名乗っているが、送信元が取引先の正式ドメイン・アドレスと異なるメールを検知するルール。
/// </summary>
public sealed class PartnerImpersonationRule : IContextAnalysisRule
{
    public const string Id = "PARTNER_IMPERSONATION";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, AnalysisContext context)
    {
        string? fromDomain = DomainUtility.ExtractDomainFromAddress(mailData.FromAddress);

        foreach (PartnerProfile partner in context.PartnerProfiles)
        {
            if (!partner.Enabled || partner.OfficialDomains.Count == 0)
            {
                continue;
            }

            bool companyClaimed =
                IdentityRuleSupport.NamesMatch(mailData.DisplayName, partner.CompanyName) ||
                NameNormalizer.ContainsName(mailData.TextBody, partner.CompanyName);

            // Only the first contact whose name matches is used for the note and the target name;
            // later matching contacts are ignored.
            PartnerContact? claimedContact = partner.Contacts.FirstOrDefault(c =>
                IdentityRuleSupport.NamesMatch(mailData.DisplayName, c.Name) ||
                NameNormalizer.ContainsName(mailData.TextBody, c.Name));

            bool claimsPartner = companyClaimed || claimedContact is not null;
            // Without a From domain there is nothing to compare, so even a claimed partner is
            // skipped.
            if (!claimsPartner || fromDomain is null)
            {
                continue;
            }

            // Subdomains count as official, so a sender at a subdomain of a registered domain is
            // not flagged.
            bool domainOfficial = partner.OfficialDomains.Any(d =>
                DomainUtility.MatchesOrIsSubdomainOf(fromDomain, d));

            if (domainOfficial)
            {
                continue;
            }

            string? similarityNote = IdentityRuleSupport.BuildDomainSimilarityNote(fromDomain, partner.OfficialDomains);

            string contactNote = "";
            if (claimedContact is not null &&
                EmailAddressMatcher.Match(mailData.FromAddress, claimedContact.EmailAddresses) == MatchResult.Contradicted)
            {
                contactNote = $" / 担当者({claimedContact.Name})の登録アドレスとも一致しません";
            }

            string claimBasis = BuildClaimBasisText(companyClaimed, claimedContact);

            yield return new AnalysisFinding(
                RuleId: Id,
                Severity: FindingSeverity.Caution,
                Title: "取引先なりすましの疑いがある送信元です",
                Description:
                    $"登録済みの取引先(登録会社名: {partner.CompanyName})を名乗っている根拠がありますが、" +
                    "送信元ドメインは登録済みの正式ドメインと一致しません。なりすましの可能性がありますが、これだけで断定するものではありません。",
                Evidence:
                    $"名乗りの根拠: {claimBasis} / 送信元ドメイン: {fromDomain} / " +
                    $"登録正式ドメイン: {string.Join(", ", partner.OfficialDomains)}{contactNote}{similarityNote}",
                Category: "Identity",
                ImpactGroup: Id,
                ScoreCategory: RiskCategory.Identity,
                ScorePoints: 25,
                TargetName: claimedContact is not null ? $"{partner.CompanyName} {claimedContact.Name}" : partner.CompanyName);
        }
    }

    /// <summary>
    /// Returns, for example, 会社名・担当者名(name) when both claims hold. Evaluate reaches this only when
    /// at least one claim holds, so the result is never empty there.
    /// </summary>
    private static string BuildClaimBasisText(bool companyClaimed, PartnerContact? claimedContact)
    {
        List<string> parts = [];
        if (companyClaimed)
        {
            parts.Add("会社名");
        }

        if (claimedContact is not null)
        {
            parts.Add($"担当者名({claimedContact.Name})");
        }

        return string.Join("・", parts);
    }
}
