namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>ある候補メール1件の判定結果(保存前の計算結果)。成否を問わず同じ形を保つ。</summary>
public sealed record CandidateRelationEvaluation(
    string CandidateMailId,
    CandidateRelationStatus Status,
    CampaignRelationResult? Result,
    CandidateRelationFailureReason? FailureReason = null);
