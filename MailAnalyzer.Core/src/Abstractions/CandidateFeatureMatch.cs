using MailAnalyzer.Core.Campaigns;

namespace MailAnalyzer.Core.Abstractions;

/// <summary>一致した特徴値と、その値が現れた候補メールの紐付け結果。</summary>
public sealed record CandidateFeatureMatch(
    CampaignEvidenceType Type,
    string ComparisonKey,
    string MailId,
    string CandidateValue,
    string? SourceHeaderExcerpt,
    DateTimeOffset? MailDateUtc
);
