/*
 * Compares each domain extracted from body URLs with the domain of the From address and reports,
 * as one Info finding under the URL surface, those that pass MatchesOrIsSubdomainOf in neither
 * direction. Both inputs come precomputed on the mail data; nothing is fetched.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 本文内のURLから抽出したドメインが、送信者(From)のドメインと
/// 一致せず、かつサブドメイン関係にもない場合に検出するルール。
/// メール配信サービス・CDN・短縮URL等の正規サービスでも起きうるため、
/// Info(参考)で通知するのみとし、Warning/HighWarning の断定には用いない。
/// </summary>
public sealed class LinkDomainMismatchRule : IAnalysisRule
{
    public const string Id = "LINK_DOMAIN_MISMATCH";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        // A From address with no extractable domain, or a body with no extracted domains, ends the
        // rule with no finding.
        var fromDomain = DomainUtility.ExtractDomainFromAddress(mailData.FromAddress);
        if (fromDomain is null || mailData.ExtractedDomains.Count == 0)
        {
            yield break;
        }

        // Both argument orders are tried, so a link domain is kept only when neither it against
        // the From domain nor the From domain against it passes the check.
        var suspiciousDomains = mailData.ExtractedDomains
            .Where(d => !DomainUtility.MatchesOrIsSubdomainOf(d, fromDomain)
                        && !DomainUtility.MatchesOrIsSubdomainOf(fromDomain, d))
            .ToList();

        if (suspiciousDomains.Count == 0)
        {
            yield break;
        }

        // All remaining domains are listed with no cap, unlike the ten-domain cap in
        // ExternalUrlPresenceRule.
        yield return new AnalysisFinding(
            RuleId: Id,
            Severity: FindingSeverity.Info,
            Title: "本文内のリンク先が送信元と異なるドメインです",
            Description:
                "本文内のリンク先ドメインが、送信元(From)のドメインとは異なります。メール配信サービスやCDN、短縮URL等、正規のサービスでも発生する場合がありますが、リンクを開く前に送信元をよくご確認ください(本ツールはリンク先へアクセスしていません)。",
            Evidence:
                $"From domain = {fromDomain} / 誘導先ドメイン候補 = {string.Join(", ", suspiciousDomains)}",
            Category: SurfaceNames.Url);
    }
}
