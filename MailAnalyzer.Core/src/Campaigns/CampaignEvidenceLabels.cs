/*
 * Turns evidence types and strengths into Japanese display text for explaining why a mail is a
 * candidate. Both methods are pure switch expressions. Any value without a case falls back to the
 * enum's ToString.
 */
namespace MailAnalyzer.Core.Campaigns;

/// <summary>
/// <see cref="CampaignEvidenceType"/> / <see cref="CampaignEvidenceStrength"/> の表示向けラベル。
/// </summary>
public static class CampaignEvidenceLabels
{
    /// <summary>
    /// Covers all fourteen types named in the policy: the eleven strength-mapped ones plus the
    /// three contextual ones. An unlisted value, such as an integer cast to the enum, prints its
    /// member name or its number.
    /// </summary>
    public static string DisplayLabel(CampaignEvidenceType type) => type switch
    {
        CampaignEvidenceType.FromAddress => "Fromアドレス一致",
        CampaignEvidenceType.FromDomain => "Fromドメイン一致",
        CampaignEvidenceType.ReplyToAddress => "Reply-Toアドレス一致",
        CampaignEvidenceType.ReplyToDomain => "Reply-Toドメイン一致",
        CampaignEvidenceType.ReturnPathAddress => "Return-Pathアドレス一致",
        CampaignEvidenceType.ReturnPathDomain => "Return-Pathドメイン一致",
        CampaignEvidenceType.ObservedSourceIpCandidate => "送信元IP候補(観測値)一致",
        CampaignEvidenceType.XMailer => "X-Mailer一致",
        CampaignEvidenceType.UserAgent => "User-Agent一致",
        CampaignEvidenceType.UrlHost => "URLホスト一致",
        CampaignEvidenceType.SubjectNormalized => "件名一致(正規化後)",
        CampaignEvidenceType.Target => "対象(Target)一致",
        CampaignEvidenceType.PrimaryClassification => "分類一致",
        CampaignEvidenceType.CommonFinding => "共通の確認ポイント",
        _ => type.ToString(),
    };

    /// <summary>
    /// The Contextual text states that such evidence is not used for extraction, which matches
    /// Default giving no type a Contextual strength.
    /// </summary>
    public static string DisplayLabel(CampaignEvidenceStrength strength) => strength switch
    {
        CampaignEvidenceStrength.Distinctive => "識別力の高い共通特徴",
        CampaignEvidenceStrength.Supporting => "補助的な共通特徴",
        CampaignEvidenceStrength.Contextual => "参考情報(候補の抽出には使用していません)",
        _ => strength.ToString(),
    };
}
