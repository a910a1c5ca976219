/*
 * Turns the raw SPF, DKIM and DMARC result strings into findings, with one helper per mechanism,
 * yielded in SPF, DKIM, DMARC order. Each helper lowercases its input with the invariant culture,
 * so "FAIL" and "fail" match alike, while null and any unlisted value such as "pass" yield
 * nothing. A "fail" becomes a scored Caution in the shared authentication impact group. "softfail"
 * (SPF only) and "none" become unscored Info findings. At most three findings come out per
 * message.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

public sealed class AuthenticationResultSeverityRule : IAnalysisRule
{
    /// <summary>
    /// Shared with AuthFromAlignmentRule, so its scored misalignment findings and this rule's fail
    /// findings fall into the same impact group.
    /// </summary>
    public const string AuthImpactGroup = "AUTH_INTEGRITY_ISSUE";

    /// <summary>
    /// Public IDs let other code pick these findings out by RuleId, as the brand composite does for
    /// the brand rules.
    /// </summary>
    public const string SpfFailId = "AUTH_SPF_FAIL";
    public const string SpfSoftFailId = "AUTH_SPF_SOFTFAIL";
    public const string SpfNoneId = "AUTH_SPF_NONE";
    public const string DkimFailId = "AUTH_DKIM_FAIL";
    public const string DkimNoneId = "AUTH_DKIM_NONE";
    public const string DmarcFailId = "AUTH_DMARC_FAIL";
    public const string DmarcNoneId = "AUTH_DMARC_NONE";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        // Each helper is an iterator, so nothing is evaluated until the caller enumerates; the
        // three loops just concatenate the helpers' output in a fixed order.
        foreach (var finding in EvaluateSpf(mailData.SpfResult))
        {
            yield return finding;
        }

        foreach (var finding in EvaluateDkim(mailData.DkimResult))
        {
            yield return finding;
        }

        foreach (var finding in EvaluateDmarc(mailData.DmarcResult))
        {
            yield return finding;
        }
    }

    private static IEnumerable<AnalysisFinding> EvaluateSpf(string? spfResult)
    {
        // The null-conditional leaves a null result null, which matches no case, so an absent SPF
        // result produces no finding at all rather than a "none" finding.
        switch (spfResult?.ToLowerInvariant())
        {
            case "fail":
                // SPF fail scores 8, two below DMARC fail, and the evidence text keeps the
                // original casing of the result.
                yield return new AnalysisFinding(
                    SpfFailId,
                    FindingSeverity.Caution,
                    "SPF認証が失敗しています",
                    "送信元(Envelope From)がこのドメインの正規の送信元として認証されませんでした(SPF fail)。ただし、これ単独でなりすましと断定するものではありません(正規の送信元でも設定不備でfailになることがあります)。",
                    "SPF = " + spfResult,
                    Category: "Auth",
                    ImpactGroup: AuthImpactGroup,
                    ScoreCategory: RiskCategory.Authentication,
                    ScorePoints: 8);
                break;
            case "softfail":
                // Softfail carries no ImpactGroup, score category or points, so it informs without
                // raising the risk score.
                yield return new AnalysisFinding(
                    SpfSoftFailId,
                    FindingSeverity.Info,
                    "SPFがsoftfail(弱い失敗)です",
                    "SPFレコード上「おそらく許可されていない送信元」と判定されていますが、明確なfailではなく、送信側がSPFを移行中である場合等にも見られる値です。参考情報として提示します。",
                    "SPF = " + spfResult,
                    Category: "Auth");
                break;
            case "none":
                yield return new AnalysisFinding(
                    SpfNoneId,
                    FindingSeverity.Info,
                    "SPFレコードによる認証が行われていません",
                    "送信元ドメインにSPFレコードが無い、または評価できなかったことを示します。SPF未設定のドメインは珍しくないため、これ単独では危険度を上げません。",
                    "SPF = " + spfResult,
                    Category: "Auth");
                break;
        }
    }

    private static IEnumerable<AnalysisFinding> EvaluateDkim(string? dkimResult)
    {
        // DKIM has no softfail case; any value other than "fail" or "none" is ignored.
        switch (dkimResult?.ToLowerInvariant())
        {
            case "fail":
                yield return new AnalysisFinding(
                    DkimFailId,
                    FindingSeverity.Caution,
                    "DKIM認証が失敗しています",
                    "DKIM署名の検証に失敗しました(DKIM fail)。ただし、これ単独でなりすましと断定するものではありません(転送等により署名が壊れることがあります)。",
                    "DKIM = " + dkimResult,
                    Category: "Auth",
                    ImpactGroup: AuthImpactGroup,
                    ScoreCategory: RiskCategory.Authentication,
                    ScorePoints: 8);
                break;
            case "none":
                yield return new AnalysisFinding(
                    DkimNoneId,
                    FindingSeverity.Info,
                    "DKIM署名が付与されていません",
                    "メールにDKIM署名が無い、または評価できなかったことを示します。DKIM未設定のドメインは珍しくないため、これ単独では危険度を上げません。",
                    "DKIM = " + dkimResult,
                    Category: "Auth");
                break;
        }
    }

    private static IEnumerable<AnalysisFinding> EvaluateDmarc(string? dmarcResult)
    {
        switch (dmarcResult?.ToLowerInvariant())
        {
            case "fail":
                // DMARC fail scores 10, the highest in this rule and the same as each misalignment
                // finding in AuthFromAlignmentRule.
                yield return new AnalysisFinding(
                    DmarcFailId,
                    FindingSeverity.Caution,
                    "DMARC認証が失敗しています",
                    "Header-From(表示上の送信元ドメイン)とSPF/DKIMの整合性(Alignment)が確認できませんでした(DMARC fail)。表示されている送信者と実際に認証された送信元が一致していない可能性があります。ただし、これ単独でなりすましと断定するものではなく、本文の内容等とあわせて確認してください。",
                    "DMARC = " + dmarcResult,
                    Category: "Auth",
                    ImpactGroup: AuthImpactGroup,
                    ScoreCategory: RiskCategory.Authentication,
                    ScorePoints: 10);
                break;
            case "none":
                // As with SPF and DKIM, a missing policy is informational only and adds no points.
                yield return new AnalysisFinding(
                    DmarcNoneId,
                    FindingSeverity.Info,
                    "DMARCポリシーが設定されていません",
                    "送信元ドメインにDMARCポリシーが無い、または評価できなかったことを示します。DMARC未設定のドメインは珍しくないため、これ単独では危険度を上げません。",
                    "DMARC = " + dmarcResult,
                    Category: "Auth");
                break;
        }
    }
}
