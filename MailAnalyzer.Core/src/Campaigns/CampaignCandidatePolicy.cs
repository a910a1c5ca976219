/*
 * Holds the tuning values for picking campaign candidates: a required map from evidence type to
 * strength, match-count thresholds, size limits, and a ready-made Default. Default rates five
 * address, IP and URL-host types as Distinctive and six domain, mailer, agent and subject types as
 * Supporting. The three contextual types sit in a separate static set and have no entry in the
 * strength map.
 */
namespace MailAnalyzer.Core.Campaigns;

/// <summary>
/// キャンペーン候補抽出ポリシー。観測特徴ごとの強度( distinctive / supporting / contextual )と
/// 候補抽出しきい値を持つ。
/// </summary>
public sealed record CampaignCandidatePolicy
{
    /// <summary>
    /// Required, so every instance must supply its own map, and in Default no type maps to
    /// Contextual. A `with` copy of Default shares this same dictionary reference rather than
    /// getting a new one.
    /// </summary>
    public required IReadOnlyDictionary<CampaignEvidenceType, CampaignEvidenceStrength> ObservedFeatureStrengths { get; init; }

    /// <summary>候補になるために必要な <see cref="CampaignEvidenceStrength.Distinctive"/> の一致数。</summary>
    public int MinimumDistinctiveMatches { get; init; } = 1;

    /// <summary>候補になるために必要な <see cref="CampaignEvidenceStrength.Distinctive"/> + <see cref="CampaignEvidenceStrength.Supporting"/> の合計一致数。</summary>
    public int MinimumSupportingMatches { get; init; } = 2;

    /// <summary>
    /// Distinctive 特徴一致で同一特徴値を持つメール数の上限。<c>null</c> は上限なし。
    /// </summary>
    public int? MaxSharedMailCountForDistinctive { get; init; }

    /// <summary>
    /// Defaults to 1000 and, unlike MaxSharedMailCountForDistinctive, is never null; the two limits
    /// are set independently.
    /// </summary>
    public int MaxMailsPerFeatureValue { get; init; } = 1000;

    /// <summary>
    /// Defaults to 50. ContextualTypes below is static, so one set is shared by every policy
    /// instance, including ones made with `with`.
    /// </summary>
    public int MaxCandidates { get; init; } = 50;

    /// <summary>キャンペーン候補抽出ポリシーの標準値。</summary>
    public static CampaignCandidatePolicy Default { get; } = new()
    {
        ObservedFeatureStrengths = new Dictionary<CampaignEvidenceType, CampaignEvidenceStrength>
        {
            // Distinctive: 識別力の高い値。
            [CampaignEvidenceType.FromAddress] = CampaignEvidenceStrength.Distinctive,
            [CampaignEvidenceType.ReplyToAddress] = CampaignEvidenceStrength.Distinctive,
            [CampaignEvidenceType.ReturnPathAddress] = CampaignEvidenceStrength.Distinctive,
            [CampaignEvidenceType.ObservedSourceIpCandidate] = CampaignEvidenceStrength.Distinctive,
            [CampaignEvidenceType.UrlHost] = CampaignEvidenceStrength.Distinctive,
            // Supporting: 同一配信者の痕跡だが攻撃者が容易に変えうる値。
            [CampaignEvidenceType.FromDomain] = CampaignEvidenceStrength.Supporting,
            [CampaignEvidenceType.ReplyToDomain] = CampaignEvidenceStrength.Supporting,
            [CampaignEvidenceType.ReturnPathDomain] = CampaignEvidenceStrength.Supporting,
            [CampaignEvidenceType.XMailer] = CampaignEvidenceStrength.Supporting,
            [CampaignEvidenceType.UserAgent] = CampaignEvidenceStrength.Supporting,
            [CampaignEvidenceType.SubjectNormalized] = CampaignEvidenceStrength.Supporting,
        },
    };

    /// <summary>参考情報として扱う特徴型。</summary>
    public static ISet<CampaignEvidenceType> ContextualTypes { get; } = new HashSet<CampaignEvidenceType>
    {
        CampaignEvidenceType.Target,
        CampaignEvidenceType.PrimaryClassification,
        CampaignEvidenceType.CommonFinding,
    };
}
