/*
 * Flags mail that claims to be a registered person of the own company while the From address
 * contradicts that person's registered addresses. Each enabled employee in the context's
 * own-company profile is checked separately. The display name must match as a whole name, or the
 * text body must contain the name, for the official name or any alias. A finding is produced only
 * when EmailAddressMatcher returns Contradicted. Executives and other employees get separate rule
 * IDs, labels and score points, and one mail can yield a finding for each person it claims.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Identity;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 自社の役員・社員名を名乗っているが、送信元が正式ドメイン・アドレスと異なるメールを検知するルール。
/// </summary>
public sealed class OwnCompanyImpersonationRule : IContextAnalysisRule
{
    public const string ExecutiveId = "OWN_COMPANY_EXECUTIVE_IMPERSONATION";
    public const string EmployeeId = "OWN_COMPANY_EMPLOYEE_IMPERSONATION";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, AnalysisContext context)
    {
        OwnCompanyProfile? own = context.OwnCompanyProfile;
        // With no own-company profile in the context, the rule yields nothing.
        if (own is null)
        {
            yield break;
        }

        foreach (EmployeeProfile person in own.Employees)
        {
            if (!person.Enabled)
            {
                continue;
            }

            bool claimedByDisplayName =
                IdentityRuleSupport.NamesMatch(mailData.DisplayName, person.OfficialName) ||
                person.Aliases.Any(alias => IdentityRuleSupport.NamesMatch(mailData.DisplayName, alias));
            bool claimedByBody =
                NameNormalizer.ContainsName(mailData.TextBody, person.OfficialName) ||
                person.Aliases.Any(alias => NameNormalizer.ContainsName(mailData.TextBody, alias));

            if (!(claimedByDisplayName || claimedByBody))
            {
                continue;
            }

            MatchResult addressMatch = EmailAddressMatcher.Match(mailData.FromAddress, person.EmailAddresses);
            // Any result other than Contradicted skips the person, so only a positive
            // contradiction with the registered addresses is reported.
            if (addressMatch != MatchResult.Contradicted)
            {
                continue;
            }

            string? fromDomain = DomainUtility.ExtractDomainFromAddress(mailData.FromAddress);
            string? similarityNote = IdentityRuleSupport.BuildDomainSimilarityNote(fromDomain, own.OfficialDomains);

            string claimBasis = BuildClaimBasisText(claimedByDisplayName, claimedByBody);
            string roleLabel = person.IsExecutive ? "代表者・役員" : "社員";
            string ruleId = person.IsExecutive ? ExecutiveId : EmployeeId;

            yield return new AnalysisFinding(
                RuleId: ruleId,
                Severity: FindingSeverity.Info,
                Title: $"自社{roleLabel}なりすましの疑いがある送信元です",
                Description:
                    $"登録済みの{roleLabel}(登録氏名: {person.OfficialName})を名乗っている根拠がありますが、" +
                    "送信元アドレスは登録済みの正式アドレスと一致しません。なりすましの可能性がありますが、これだけで断定するものではありません。",
                Evidence:
                    $"名乗りの根拠: {claimBasis} / 登録氏名: {person.OfficialName} / " +
                    $"送信元: {mailData.FromAddress ?? "(不明)"} / 登録アドレス: {string.Join(", ", person.EmailAddresses)}" +
                    similarityNote,
                Category: "Identity",
                ImpactGroup: person.IsExecutive ? ExecutiveId : EmployeeId,
                ScoreCategory: RiskCategory.Identity,
                ScorePoints: person.IsExecutive ? 30 : 20,
                TargetName: person.IsExecutive ? $"代表者・役員 {person.OfficialName}" : person.OfficialName);
        }
    }

    /// <summary>
    /// Joins the claim sources with a middle dot, so both true gives 表示名・本文中の氏名. Both false would
    /// give an empty string, but Evaluate calls it only after at least one claim matched.
    /// </summary>
    private static string BuildClaimBasisText(bool claimedByDisplayName, bool claimedByBody)
    {
        List<string> parts = [];
        if (claimedByDisplayName)
        {
            parts.Add("表示名");
        }

        if (claimedByBody)
        {
            parts.Add("本文中の氏名");
        }

        return string.Join("・", parts);
    }
}
