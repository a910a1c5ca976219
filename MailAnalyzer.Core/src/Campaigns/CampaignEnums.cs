/*
 * Enumerations shared by the campaign feature: campaign and membership states, who made a
 * decision, the decision kinds written to history, the feature types used as evidence with their
 * match and strength grades, and the outcome of the candidate search. Values are numbered in
 * declaration order starting at zero, so inserting or reordering members changes the numbers of
 * later ones.
 */
namespace MailAnalyzer.Core.Campaigns;

/// <summary>
/// キャンペーンの状態。
/// </summary>
public enum CampaignStatus
{
    /// <summary>
    /// Candidate is zero, so a default CampaignStatus reads as Candidate.
    /// </summary>
    Candidate,
    Confirmed,
    Closed,
    FalseRelation,
}

/// <summary>
/// キャンペーンへのメールの所属状態。
/// </summary>
public enum MembershipDecisionStatus
{
    Candidate,
    Confirmed,
    Rejected,
}

/// <summary>判断を行った主体。</summary>
public enum DecisionSource
{
    Automatic,
    Human,
}

/// <summary>キャンペーン判断履歴に記録する判断の種類。</summary>
public enum CampaignDecision
{
    CampaignCreated,
    CampaignStatusChanged,
    MembershipProposed,
    MembershipConfirmed,
    MembershipRejected,
}

/// <summary>関係判断に用いる特徴の種類。</summary>
public enum CampaignEvidenceType
{
    FromAddress,
    FromDomain,
    ReplyToAddress,
    ReplyToDomain,
    ReturnPathAddress,
    ReturnPathDomain,
    ObservedSourceIpCandidate,
    XMailer,
    UserAgent,
    UrlHost,
    SubjectNormalized,
    Target,
    PrimaryClassification,
    CommonFinding,
}

/// <summary>一致の扱い。</summary>
public enum CampaignEvidenceMatchType
{
    Exact,
    NormalizedExact,
}

/// <summary>
/// 証拠の強さ。
/// </summary>
public enum CampaignEvidenceStrength
{
    /// <summary>
    /// Declared from Distinctive down to Contextual, so a lower number here means stronger
    /// evidence.
    /// </summary>
    Distinctive,
    Supporting,
    Contextual,
}

/// <summary>
/// 候補検出の検索フェーズの結果。
/// </summary>
public enum CampaignCandidateSearchStatus
{
    /// <summary>
    /// MailNotFound is kept apart from Failed, so callers can tell a missing mail from an error
    /// during the search.
    /// </summary>
    Completed,
    MailNotFound,
    Failed,
}
