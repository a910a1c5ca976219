namespace MailAnalyzer.Core.Campaigns;

/// <summary>関連性の判定結果。これが関連付けの唯一の正本。</summary>
public sealed record CampaignMembership(
    string CampaignId,
    string MailId,
    double? RelationScore,
    MembershipDecisionStatus DecisionStatus,
    DecisionSource DecisionSource,
    string RelationRuleVersion,
    string Reason,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
