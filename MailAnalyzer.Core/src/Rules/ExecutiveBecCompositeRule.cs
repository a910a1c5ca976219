/*
 * Composite rule that runs over findings already produced by the base rules: it emits one
 * COMPOSITE_EXECUTIVE_BEC finding only when an executive-impersonation finding is present together
 * with at least one money, bank-change, gift-card or messaging-app finding. The number of distinct
 * trigger IDs found sets the severity, and the impersonated name is copied from the impersonation
 * finding into TargetName.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/*
 * 代表者・役員なりすまし所見と、金銭・ギフトカード・支払情報変更・
 * 外部チャット誘導といった要求所見が同時に出た場合の
 * ビジネスメール詐欺 (BEC) 組み合わせパターンを検出するルール。
 *
 * ルートルール(OWN_COMPANY_EXECUTIVE_IMPERSONATION)が出ていない場合は
 * 何も出さない(役員なりすましでないメールにはBEC判定を持ち込まない)。
 */
public sealed class ExecutiveBecCompositeRule : ICompositeRule
{
    public const string Id = "COMPOSITE_EXECUTIVE_BEC";

    /// <summary>
    /// The order of this array fixes the order of IDs in Evidence, whatever order the base findings
    /// arrive in.
    /// </summary>
    private static readonly string[] TriggerIntentRuleIds =
    {
        "INTENT_MONEY_REQUEST",
        "INTENT_BANK_ACCOUNT_CHANGE",
        "INTENT_GIFT_CARD_PURCHASE",
        "MESSAGING_APP_REDIRECT",
    };

    public IEnumerable<AnalysisFinding> Evaluate(
        CommonMailData mailData,
        IReadOnlyList<AnalysisFinding> baseFindings,
        AnalysisContext context)
    {
        if (!baseFindings.Any(f => f.RuleId == "OWN_COMPANY_EXECUTIVE_IMPERSONATION"))
        {
            yield break;
        }

        // Iterates trigger IDs, not findings, so two findings with the same ID count once; e.g.
        // INTENT_MONEY_REQUEST plus MESSAGING_APP_REDIRECT gives a two-item list and hence
        // Warning.
        var matchedTriggerIds = TriggerIntentRuleIds
            .Where(id => baseFindings.Any(f => f.RuleId == id))
            .ToList();
        if (matchedTriggerIds.Count == 0)
        {
            yield break;
        }

        // 2件以上重なれば Warning、1件だけなら Caution
        var severity = matchedTriggerIds.Count >= 2
            ? FindingSeverity.Warning
            : FindingSeverity.Caution;

        // The guard above ensures an impersonation finding exists, so this is the first one's
        // TargetName, which may itself be null.
        var impersonatedName = baseFindings
            .FirstOrDefault(f => f.RuleId == "OWN_COMPANY_EXECUTIVE_IMPERSONATION")?.TargetName;

        yield return new AnalysisFinding(
            RuleId: Id,
            Severity: severity,
            Title: "代表者・役員なりすまし＋金銭関連要求の組み合わせを検出しました",
            Description:
                "代表者・役員を名乗る送信元が登録情報と矛盾しているうえ、金銭・ギフトカード・外部チャット誘導に関連する要求が本文に含まれています。"
                + "ビジネスメール詐欺(BEC)の疑いがあります。送信元が一見正常に見えても、正規アカウントが乗っ取られている可能性は排除できません。",
            Evidence: "該当したIntent: " + string.Join(", ", matchedTriggerIds),
            Category: SurfaceNames.Interaction,
            TargetName: impersonatedName);
    }
}
