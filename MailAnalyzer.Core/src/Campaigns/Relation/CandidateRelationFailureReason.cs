/*
 * Per-candidate relation checking: whether evidence was evaluated, and if not, whether the current
 * mail, the candidate mail or the evaluation was the cause.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// 関係証拠の評価をしなかった理由。
/// </summary>
public enum CandidateRelationFailureReason
{
    /// <summary>現在メールの解析済み情報を参照できなかった。</summary>
    CurrentMailUnavailable,

    /// <summary>候補メールの証拠情報を参照できなかった。</summary>
    CandidateMailUnavailable,

    EvaluationFailed,
}

/// <summary>候補メール単位の評価の状態。</summary>
public enum CandidateRelationStatus
{
    /// <summary>関係証拠の評価をした。</summary>
    Evaluated,

    /// <summary>参照失敗・評価失敗などで評価していない。</summary>
    NotEvaluated,
}
