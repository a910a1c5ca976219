/*
 * Adds one HighWarning finding only when three things hold together: earlier rules reported a
 * brand/sender-domain mismatch, the mail's DMARC result is fail, and an external-URL finding
 * exists. It also requires that no brand/link-domain mismatch was reported. In every other case it
 * yields nothing.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// レイヤー3の複合規則: ブランド名と送信元ドメインの不一致(表示名偽装の疑い)に加えて、
/// DMARC認証も失敗しており、かつ本文に外部URLが含まれる場合のみ、個別の部品的規則では表現できない精度の高い脅威(文面と送信経路の
/// 不整合が重なったケース)として判定する。ブランドとリンク先ドメインの不一致がすでに検出されている場合は発火しない。
/// </summary>
public sealed class AuthDmarcBrandCompositeRule : ICompositeRule
{
    public const string Id = "COMPOSITE_AUTH_DMARC_BRAND";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, IReadOnlyList<AnalysisFinding> baseFindings, AnalysisContext context)
    {
        // Only the first brand finding is used, and its TargetName fills the message, the evidence
        // and the new finding's TargetName.
        AnalysisFinding? brandFinding = baseFindings.FirstOrDefault(f => f.RuleId == "BRAND_SENDER_DOMAIN_MISMATCH");
        if (brandFinding is null)
        {
            yield break;
        }

        // The comparison ignores case, so FAIL also qualifies, and a null DmarcResult stops the
        // rule.
        if (!string.Equals(mailData.DmarcResult, "fail", StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        if (!baseFindings.Any(f => f.RuleId == "EXTERNAL_URL_PRESENCE"))
        {
            yield break;
        }

        // A brand/link mismatch suppresses this rule even when all the other conditions hold.
        if (baseFindings.Any(f => f.RuleId == "BRAND_LINK_DOMAIN_MISMATCH"))
        {
            yield break;
        }

        yield return new AnalysisFinding(
            Id,
            FindingSeverity.HighWarning,
            "ブランド偽装の疑いに加え、DMARC認証も失敗しています",
            $"表示名は「{brandFinding.TargetName}」を名乗っていますが送信元ドメインが公式ドメインと一致しないうえ、DMARC認証も失敗しており、本文に外部URLが含まれています。表示上の送信者と実際に認証された送信元が一致していない疑いがあり、ブランド偽装(フィッシング等)の可能性があります。",
            $"名乗り: {brandFinding.TargetName} / DMARC = {mailData.DmarcResult}",
            "Interaction",
            TargetName: brandFinding.TargetName);
    }
}
