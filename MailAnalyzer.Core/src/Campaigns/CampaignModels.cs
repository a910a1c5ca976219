/*
 * Records for mail campaigns, for candidate mails that carry match evidence, and for the outcome
 * of a candidate search. A candidate tallies its evidence by strength. The search result has a
 * factory for searches that did not complete, which fills in empty lists and zero counts.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Campaigns;

public sealed record Campaign(
    string CampaignId,
    CampaignStatus Status,
    string DisplayName,
    DateTimeOffset? FirstDetectedAtUtc,
    DateTimeOffset? LastDetectedAtUtc,
    PrimaryClassification? PrimaryClassification,
    string? Target,
    string? RelationRuleVersion,
    string? Notes,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// Produces a GUID string in "D" format, which is 32 hex digits in hyphenated groups.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("D");
}

public sealed record CampaignCandidate(
    string CandidateMailId,
    string MessageId,
    DateTimeOffset? MailDate,
    string? Subject,
    string? FromAddress,
    PrimaryClassification? PrimaryClassification,
    string? Target,
    string? RuleSetVersion,
    IReadOnlyList<CampaignMatchEvidence> Evidence)
{
    /// <summary>
    /// Each access re-enumerates Evidence. Evidence with any strength other than these two is
    /// counted by neither property.
    /// </summary>
    public int DistinctiveEvidenceCount => Evidence.Count(e =>
        e.Strength == CampaignEvidenceStrength.Distinctive);
    public int SupportingEvidenceCount => Evidence.Count(e =>
        e.Strength == CampaignEvidenceStrength.Supporting);
}

public sealed record CampaignCandidateSearchResult(
    CampaignCandidateSearchStatus Status,
    string? CurrentMailId,
    IReadOnlyList<CampaignCandidate> Candidates,
    int QualifiedCandidateCount,
    int ObservedOnlyMailCount,
    IReadOnlyList<CampaignEvidenceType> TruncatedEvidenceTypes,
    int ExcludedSameMailCount = 0)
{
    /// <summary>
    /// Gives empty shared arrays and zero counts, and ExcludedSameMailCount keeps its default of 0.
    /// </summary>
    public static CampaignCandidateSearchResult NotCompleted(
        CampaignCandidateSearchStatus status, string? currentMailId) =>
        new(status, currentMailId, Array.Empty<CampaignCandidate>(), 0, 0, Array.Empty<CampaignEvidenceType>());
}
