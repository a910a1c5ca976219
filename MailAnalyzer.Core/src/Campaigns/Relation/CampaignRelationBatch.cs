/*
 * Collects the per-candidate evaluations computed for one current mail before anything is saved,
 * and lets callers look up a single candidate's evaluation.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// 今回のメールに対する、1回の関連性評価バッチの結果(保存前の計算結果)。
///
/// バージョン付けは、このバッチの単位ではなく、各判定(<see cref="CampaignMembership"/>)が
/// 自身の <see cref="CampaignMembership.RelationRuleVersion"/> に決定の瞬間の値を保存する
/// 形で行う。したがってバッチ自体に専用の版フィールドは持たない。
/// </summary>
public sealed record CampaignRelationBatch(
    string CurrentMailId,
    IReadOnlyList<CandidateRelationEvaluation> Items)
{
    /// <summary>候補0件など、判定対象がない場合の空バッチ。</summary>
    public static CampaignRelationBatch Empty(string currentMailId)
        => new(currentMailId, Array.Empty<CandidateRelationEvaluation>());

    /// <summary>
    /// Matches candidate IDs exactly, case-sensitive. Returns the first match, or null when no item
    /// has that ID.
    /// </summary>
    public CandidateRelationEvaluation? Find(string candidateMailId)
        => Items.FirstOrDefault(i => string.Equals(i.CandidateMailId, candidateMailId, StringComparison.Ordinal));
}
