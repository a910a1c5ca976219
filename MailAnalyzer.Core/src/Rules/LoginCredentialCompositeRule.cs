/*
 * Composite rule over base findings: it emits one Warning when a login-redirect finding, an
 * external-URL finding and at least one of three credential-type intent findings are all present.
 * It reads only rule IDs of earlier findings; the mail data and context are not used.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/*
 * ログイン誘導(INTENT_LOGIN_REDIRECT)と認証情報・認証コード・パスワードの
 * 取得要求(INTENT_CREDENTIAL_REQUEST / INTENT_AUTH_CODE_SHARE_REQUEST /
 * INTENT_PASSWORD_CHANGE_REQUEST)が同時に出た場合の組み合わせパターン。
 *
 * SPF/DKIM/DMARC が pass でも本所見は無効にしない。送信ドメインが本物でも
 * 正規アカウントが乗っ取られている可能性があるため。
 */
public sealed class LoginCredentialCompositeRule : ICompositeRule
{
    public const string Id = "COMPOSITE_LOGIN_CREDENTIAL_TAKEOVER";

    private static readonly string[] CredentialLikeIntentRuleIds =
    {
        "INTENT_CREDENTIAL_REQUEST",
        "INTENT_AUTH_CODE_SHARE_REQUEST",
        "INTENT_PASSWORD_CHANGE_REQUEST",
    };

    public IEnumerable<AnalysisFinding> Evaluate(
        CommonMailData mailData,
        IReadOnlyList<AnalysisFinding> baseFindings,
        AnalysisContext context)
    {
        var hasLoginRedirect = baseFindings.Any(f => f.RuleId == "INTENT_LOGIN_REDIRECT");
        var hasExternalUrl = baseFindings.Any(f => f.RuleId == "EXTERNAL_URL_PRESENCE");
        // Ordered by this array, so Evidence lists the matched IDs in a fixed order after
        // INTENT_LOGIN_REDIRECT.
        var matchedIds = CredentialLikeIntentRuleIds
            .Where(id => baseFindings.Any(f => f.RuleId == id))
            .ToList();

        // All three conditions are required; e.g. a login redirect plus a password-change request
        // with no extracted URL yields nothing.
        if (!hasLoginRedirect || !hasExternalUrl || matchedIds.Count == 0)
        {
            yield break;
        }

        // Severity is fixed at Warning regardless of how many credential IDs matched, unlike the
        // executive BEC rule, which scales with the count.
        yield return new AnalysisFinding(
            RuleId: Id,
            Severity: FindingSeverity.Warning,
            Title: "ログイン誘導＋認証情報関連要求の組み合わせを検出しました",
            Description:
                "外部URLへのログイン誘導と、認証情報・認証コード・パスワードに関連する要求が同時に検出されました。送信元が正規に見える場合でも、正規アカウントの乗っ取り、またはフィッシングの疑いがあります。SPF/DKIM/DMARCがpassであっても、この所見が無効になることはありません。",
            Evidence:
                $"該当したIntent: INTENT_LOGIN_REDIRECT, {string.Join(", ", matchedIds)}",
            Category: SurfaceNames.Interaction);
    }
}
