/*
 * Looks for messaging-app names in two passes over the zones BodyZoneAnalyzer splits out. A
 * non-negated match in the main body yields a scored Caution finding; only when there is none does
 * a match in a detected signature yield an unscored Info finding under a separate ID, so the two
 * IDs never appear together for one mail. Matching goes through NegationHeuristic,
 * case-insensitively, with LINE restricted to standalone words.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 「LINEで」「LINEから」等の外部メッセージアプリへの誘導表現を検出する。
/// 企業間取引で外部チャットへ誘導する文面は、個人情報・認証情報の
/// 持ち出しや不正なやり取りへの誘導に使われることがあるため Caution を出す。
///
/// 誤検知抑制: 引用・署名・禁止事項の領域(BodyZoneAnalyzer)を除外する。
/// </summary>
public sealed class MessagingAppRedirectRule : IAnalysisRule
{
    public const string Id = "MESSAGING_APP_REDIRECT";
    /// <summary>
    /// A separate ID lets FindingCategoryClassifier file it under Information, and keeps
    /// ExecutiveBecCompositeRule, which checks only the main ID, from counting signature mentions.
    /// </summary>
    public const string SignatureOnlyId = "MESSAGING_APP_REDIRECT_SIGNATURE_ONLY";

    /// <summary>
    /// Search ignores case, so "line" or "telegram" also count; WhatsApp and Telegram match as
    /// substrings, while only LINE needs word boundaries.
    /// </summary>
    private static readonly string[] Keywords = { "LINE", "WhatsApp", "Telegram" };

    /// <summary>
    /// 「LINE」は「requireline」等の一般語に含まれるため、単独の英単語としての
    /// 出現(StandaloneAsciiWord)のときだけ判定する。
    /// </summary>
    private static readonly string[] StandaloneAsciiKeywords = { "LINE" };

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        var zones = BodyZoneAnalyzer.Analyze(mailData.TextBody);
        // 引用・署名・禁止事項の領域は検査対象にしない(署名に LINE 公式
        // アカウントの案内だけ書いてあるメールを誤検知しないための抑制)。
        var matchedKeywords = string.IsNullOrEmpty(zones.MainBodyText)
            ? (IReadOnlyList<string>)Array.Empty<string>()
            : NegationHeuristic.FindNonNegatedMatches(zones.MainBodyText, Keywords, StandaloneAsciiKeywords);

        if (matchedKeywords.Count > 0)
        {
            yield return new AnalysisFinding(
                RuleId: Id,
                Severity: FindingSeverity.Caution,
                Title: "外部メッセージアプリへの誘導表現を検出しました",
                Description: "LINE等の外部メッセージアプリへの誘導と思われる表現が本文に含まれています。業務連絡を装い個人情報の提出を求める手口で使われることがあります。",
                Evidence: "検出語: " + string.Join(", ", matchedKeywords),
                Category: SurfaceNames.Body,
                ScoreCategory: RiskCategory.LinkChannel,
                ScorePoints: 10);
            // Stops here so a mail matched in the main body never also gets the signature-only
            // finding.
            yield break;
        }

        // 署名領域だけにある場合は本文の誘導表現には当たらないが、
        // 事実は参考情報(Info)として残す。署名欄に連絡先が載るだけの
        // メールは多いため、この所見では加点しない。
        if (zones.SignatureConfidence != SignatureConfidence.None
            && !string.IsNullOrEmpty(zones.SignatureText))
        {
            // Same keywords and negation filter as the main body, applied to the signature text
            // alone, and only when the analyzer reported a signature with some confidence.
            var signatureKeywords = NegationHeuristic.FindNonNegatedMatches(
                zones.SignatureText, Keywords, StandaloneAsciiKeywords);

            if (signatureKeywords.Count > 0)
            {
                yield return new AnalysisFinding(
                    RuleId: SignatureOnlyId,
                    Severity: FindingSeverity.Info,
                    Title: "署名部分に外部メッセージアプリの連絡先が含まれています",
                    Description: "署名と判断される部分にLINE等の外部メッセージアプリへの言及がありますが、本文中に明示的な誘導要求は検出されていません。署名としての記載である可能性が高いため、参考情報として提示しています(この情報だけでは危険度を加点しません)。",
                    Evidence: "検出語(署名内): " + string.Join(", ", signatureKeywords),
                    Category: SurfaceNames.Body);
            }
        }
    }
}
