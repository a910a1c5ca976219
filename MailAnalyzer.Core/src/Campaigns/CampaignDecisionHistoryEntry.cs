namespace MailAnalyzer.Core.Campaigns;

/// <summary>
/// 関係確認の結果を残す履歴の1行。
/// </summary>
public sealed record CampaignDecisionHistoryEntry(
    long HistoryId,
    string CampaignId,
    string MailId,
    CampaignDecision Decision,
    DecisionSource DecisionSource,
    string Reason,
    string RuleVersion,
    double? RelationScore,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// 「なぜこの一致が候補になっているか」を確認できるようにするデータ。
/// 特徴型・強度・一致種別・照合キー・表示値・共有メール数を持つ。
/// </summary>
public sealed record CampaignMatchEvidence(
    CampaignEvidenceType Type,
    CampaignEvidenceStrength Strength,
    CampaignEvidenceMatchType MatchType,
    string? ComparisonKey,
    string? CurrentValue,
    string? CandidateValue,
    int? SharedMailCount);
