/*
 * Reports, as one Info finding under the URL surface, that URLs were extracted from the body; it
 * reads only the precomputed URL and domain lists on the mail data and shows the URL count and up
 * to ten domains.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 本文に外部URL(http/https)が含まれているかを検査し、検出事実を通知するルール。
/// </summary>
public sealed class ExternalUrlPresenceRule : IAnalysisRule
{
    public const string Id = "EXTERNAL_URL_PRESENCE";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        if (mailData.ExtractedUrls.Count == 0)
        {
            yield break;
        }

        // Caps the list at the first ten domains to keep Evidence short; when URLs exist but no
        // domain was extracted, the placeholder text is shown instead.
        var domainsText = mailData.ExtractedDomains.Count > 0
            ? string.Join(", ", mailData.ExtractedDomains.Take(10))
            : "(ドメイン抽出不可)";

        yield return new AnalysisFinding(
            RuleId: Id,
            Severity: FindingSeverity.Info,
            Title: $"外部URLを{mailData.ExtractedUrls.Count}件検出しました",
            Description:
                "本文中に検出したURL文字列です。本ツールはURLへアクセスしていません。内容をよく確認してください。",
            Evidence:
                $"誘導先ドメイン候補: {domainsText}",
            Category: SurfaceNames.Url);
    }
}
