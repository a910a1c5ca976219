/*
 * Adds one Warning finding when the DMARC result is fail, an external-URL finding exists, and
 * credential-style intent findings or a login-redirect intent finding are present, but not both
 * kinds together. The evidence line lists the intent IDs that triggered it.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// レイヤー3の複合規則: DMARC認証失敗と本文の外部URLに加えて、認証情報要求系のIntent
/// (INTENT_CREDENTIAL_REQUEST / INTENT_AUTH_CODE_SHARE_REQUEST / INTENT_PASSWORD_CHANGE_REQUEST のいずれか)
/// または INTENT_LOGIN_REDIRECT が検出された場合に警告として判定する。
/// INTENT_LOGIN_REDIRECT と認証情報要求系Intentが同時に検出された場合は発火しない。
/// </summary>
public sealed class AuthDmarcCredentialCompositeRule : ICompositeRule
{
    public const string Id = "COMPOSITE_AUTH_DMARC_CREDENTIAL";

    private static readonly string[] CredentialLikeIntentRuleIds =
    {
        "INTENT_CREDENTIAL_REQUEST",
        "INTENT_AUTH_CODE_SHARE_REQUEST",
        "INTENT_PASSWORD_CHANGE_REQUEST",
    };

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, IReadOnlyList<AnalysisFinding> baseFindings, AnalysisContext context)
    {
        if (!string.Equals(mailData.DmarcResult, "fail", StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        if (!baseFindings.Any(f => f.RuleId == "EXTERNAL_URL_PRESENCE"))
        {
            yield break;
        }

        // The result follows the array's order rather than the order of baseFindings, and each ID
        // appears at most once however many findings share it.
        List<string> ruleIds = CredentialLikeIntentRuleIds.Where(id => baseFindings.Any(f => f.RuleId == id)).ToList();
        bool hasLoginRedirectInfo = baseFindings.Any(f => f.RuleId == "INTENT_LOGIN_REDIRECT");

        if (ruleIds.Count == 0 && !hasLoginRedirectInfo)
        {
            yield break;
        }

        // After this check, exactly one of the two kinds is present.
        if (hasLoginRedirectInfo && ruleIds.Count > 0)
        {
            yield break;
        }

        // Here the list is either the matched credential IDs or empty, and when it is empty the
        // Insert makes it just INTENT_LOGIN_REDIRECT.
        List<string> reportedIntentIds = ruleIds.ToList();
        if (hasLoginRedirectInfo)
        {
            reportedIntentIds.Insert(0, "INTENT_LOGIN_REDIRECT");
        }

        yield return new AnalysisFinding(
            Id,
            FindingSeverity.Warning,
            "DMARC認証失敗＋認証情報関連要求の組み合わせを検出しました",
            "DMARC認証が失敗しており(表示上の送信者と実際に認証された送信元の整合性に問題がある可能性)、かつ認証情報・ログインに関連する要求と外部URLが本文に含まれています。フィッシングの疑いがあります。",
            $"DMARC = {mailData.DmarcResult} / 該当したIntent: {string.Join(", ", reportedIntentIds)}",
            "Interaction");
    }
}
