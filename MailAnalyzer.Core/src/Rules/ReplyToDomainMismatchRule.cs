/*
 * Compares the domains of the From and Reply-To addresses, ignoring case. When they differ, it
 * yields one Caution finding worth 10 routing points.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// Reply-Toドメインが送信元ドメインと異なる場合にリスクを加算するルール。
/// </summary>
public sealed class ReplyToDomainMismatchRule : IAnalysisRule
{
    public const string Id = "REPLY_TO_DOMAIN_MISMATCH";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        string? fromDomain = DomainUtility.ExtractDomainFromAddress(mailData.FromAddress);
        string? replyToDomain = DomainUtility.ExtractDomainFromAddress(mailData.ReplyTo);

        // When either domain is null, the rule yields nothing.
        if (fromDomain is null || replyToDomain is null)
        {
            yield break;
        }

        // The comparison is exact apart from case, so a Reply-To at a subdomain of the From
        // domain, such as mail.example.com against example.com, still counts as a mismatch.
        if (!string.Equals(fromDomain, replyToDomain, StringComparison.OrdinalIgnoreCase))
        {
            yield return new AnalysisFinding(
                RuleId: Id,
                Severity: FindingSeverity.Caution,
                Title: "Reply-Toが送信元と異なるドメインです",
                Description:
                    "返信先(Reply-To)が送信元(From)と異なるドメインに設定されています。正当な理由がある場合もありますが、なりすましメールでよく使われる手口でもあるため、返信先をよく確認してください。",
                Evidence: $"From domain = {fromDomain} / Reply-To domain = {replyToDomain}",
                Category: "Header",
                ScoreCategory: RiskCategory.Routing,
                ScorePoints: 10);
        }
    }
}
