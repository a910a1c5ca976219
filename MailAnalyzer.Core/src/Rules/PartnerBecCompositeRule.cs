/*
 * Runs on the base findings after the individual rules have produced them. It yields one finding
 * only when a partner impersonation finding is present together with at least one of three intent
 * findings: bank account change, money request or credential request. Severity grows with the
 * number of distinct trigger intents found. The target name is copied from the first partner
 * impersonation finding.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 取引先なりすまし＋重要Intent(口座変更・金銭要求・認証情報要求)の組み合わせを検出する複合ルール。
/// 取引先メールを装うBEC(Business Email Compromise)の典型的な形に対応する。
/// </summary>
public sealed class PartnerBecCompositeRule : ICompositeRule
{
    public const string Id = "COMPOSITE_PARTNER_BEC";

    private static readonly string[] TriggerIntentRuleIds =
    [
        "INTENT_BANK_ACCOUNT_CHANGE",
        "INTENT_MONEY_REQUEST",
        "INTENT_CREDENTIAL_REQUEST"
    ];

    public IEnumerable<AnalysisFinding> Evaluate(
        CommonMailData mailData,
        IReadOnlyList<AnalysisFinding> baseFindings,
        AnalysisContext context)
    {
        bool hasPartnerImpersonation = baseFindings.Any(f => f.RuleId == PartnerImpersonationRule.Id);
        if (!hasPartnerImpersonation)
        {
            yield break;
        }

        // Lists each trigger ID once, in array order, however many findings carry it. For example,
        // two money-request findings and one credential finding give two IDs, and so Warning.
        List<string> triggeredIntentIds = TriggerIntentRuleIds
            .Where(id => baseFindings.Any(f => f.RuleId == id))
            .ToList();

        if (triggeredIntentIds.Count == 0)
        {
            yield break;
        }

        // Two or three matching intents give Warning; exactly one gives Caution.
        FindingSeverity severity = triggeredIntentIds.Count >= 2 ? FindingSeverity.Warning : FindingSeverity.Caution;
        string? targetName = baseFindings.FirstOrDefault(f => f.RuleId == PartnerImpersonationRule.Id)?.TargetName;

        yield return new AnalysisFinding(
            RuleId: Id,
            Severity: severity,
            Title: "取引先なりすまし＋重要要求の組み合わせを検出しました",
            Description:
                "取引先を名乗る送信元が登録済みの正式ドメイン・アドレスと矛盾しているうえ、振込先変更・金銭・認証情報に関連する要求が本文に含まれています。取引先を装った詐欺メールの疑いがあります。振込先変更等の指示は、メール以外の方法で必ず本人確認してください。",
            Evidence:
                "該当したIntent: " + string.Join(", ", triggeredIntentIds),
            Category: "Interaction",
            TargetName: targetName);
    }
}
