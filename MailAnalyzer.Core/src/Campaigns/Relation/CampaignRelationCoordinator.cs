/*
 * Turns a candidate search result into a relation batch. It loads the current mail once, then
 * loads each candidate and passes both records to the evaluator. Failures in the current-mail
 * lookup, in any single candidate, or in the whole run each become NotEvaluated items with a
 * reason instead of an exception.
 */
using System.Diagnostics;

using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// 候補検索の結果を受け取り、今回のメールと各候補に <see cref="CampaignRelationEvaluator"/> を
/// 順に適用して判定結果のバッチを組み立てる、1バッチ編成の調停層。
///
/// 「保存前の計算結果として返す」ことが、この型の中核の制約である。保存はこの型の責務ではない。
///
/// 検索結果0件・検索未完了は、例外を投げずに空のバッチを返す。
/// </summary>
public sealed class CampaignRelationCoordinator
{
    /// <summary>
    /// Supplies both the current mail and every candidate record. A null from GetByMailId is read
    /// as "mail unavailable", not as an error.
    /// </summary>
    private readonly IAnalyzedMailRepository _mails;
    private readonly CampaignRelationEvaluator _evaluator;

    public CampaignRelationCoordinator(IAnalyzedMailRepository mails, CampaignRelationEvaluator evaluator)
    {
        _mails = mails;
        _evaluator = evaluator;
    }

    /// <summary>
    /// <paramref name="search"/> の候補それぞれに関連性評価を適用し、1件ずつの結果を集めたバッチを返す。
    /// 今回のメールを取得できない場合は、全件を <see cref="CandidateRelationFailureReason.CurrentMailUnavailable"/>
    /// として記録する。
    ///
    /// バッチ生成自体が想定外の失敗に遭った場合も、例外を伝播させず、評価ステータス
    /// <see cref="CandidateRelationStatus.NotEvaluated"/> に <see cref="CandidateRelationFailureReason.EvaluationFailed"/>
    /// を記録した全件未評価バッチへ正規化して返す。
    /// </summary>
    public CampaignRelationBatch EvaluateCandidates(CampaignCandidateSearchResult search)
    {
        try
        {
            return EvaluateCore(search);
        }
        catch (Exception ex)
        {
            // 例外は呼出し側へ伝播させず、全候補を EvaluationFailed の未評価として正規化する。
            Trace.TraceError($"[CampaignRelationCoordinator] 関連性評価で予期しない例外が発生しました: {ex}");
            // Any partial results are discarded, and the batch is rebuilt with one
            // EvaluationFailed item per candidate. The item count therefore still equals the
            // candidate count.
            return new CampaignRelationBatch(
                search.CurrentMailId,
                search.Candidates
                    .Select(c => NotEvaluated(c.CandidateMailId, CandidateRelationFailureReason.EvaluationFailed))
                    .ToList());
        }
    }

    private CampaignRelationBatch EvaluateCore(CampaignCandidateSearchResult search)
    {
        // 結果0件・検索未完了: 例外を投げずに空のバッチを返す。
        if (search.Status != CampaignCandidateSearchStatus.Completed || search.Candidates.Count == 0)
        {
            // A status other than Completed yields zero items even when candidates are present, so
            // an incomplete search looks like an empty one.
            return CampaignRelationBatch.Empty(search.CurrentMailId);
        }

        // 今回のメールは一度だけ取得して候補ごとの評価で使い回す
        // (取得不能な場合は全件を「今回のメール未取得」で未評価とする)。
        var current = TryGet(search.CurrentMailId);
        // In this case no candidate record is loaded; every candidate gets the same reason.
        if (current is null)
        {
            return new CampaignRelationBatch(
                search.CurrentMailId,
                search.Candidates
                    .Select(c => NotEvaluated(c.CandidateMailId, CandidateRelationFailureReason.CurrentMailUnavailable))
                    .ToList());
        }

        // Exactly one item is added per candidate, in search order, whichever branch runs.
        var items = new List<CandidateRelationEvaluation>(search.Candidates.Count);
        foreach (var c in search.Candidates)
        {
            try
            {
                // A null record becomes CandidateMailUnavailable. An exception from either the
                // lookup or the evaluator becomes EvaluationFailed below.
                var candidateRecord = _mails.GetByMailId(c.CandidateMailId);
                items.Add(candidateRecord is null
                    ? NotEvaluated(c.CandidateMailId, CandidateRelationFailureReason.CandidateMailUnavailable)
                    : new CandidateRelationEvaluation(
                        c.CandidateMailId,
                        CandidateRelationStatus.Evaluated,
                        _evaluator.Evaluate(current, c, candidateRecord)));
            }
            catch (Exception ex)
            {
                // 個別の失敗によってバッチ全体の結果を無効化しない。
                Trace.TraceError($"[CampaignRelationCoordinator] 候補({c.CandidateMailId})の関連性評価に失敗しました(他の候補には影響しません): {ex}");
                // The loop continues after a failure. For example, three candidates where the
                // second throws give Evaluated, NotEvaluated, Evaluated.
                items.Add(NotEvaluated(c.CandidateMailId, CandidateRelationFailureReason.EvaluationFailed));
            }
        }

        return new CampaignRelationBatch(search.CurrentMailId, items);
    }

    /// <summary>
    /// Both a thrown exception and a missing record come back as null, so the caller reports both
    /// as CurrentMailUnavailable.
    /// </summary>
    private AnalyzedMailRecord? TryGet(string mailId)
    {
        try
        {
            return _mails.GetByMailId(mailId);
        }
        catch (Exception ex)
        {
            // 今回のメールの取得失敗を null(=取得できないケース)に退避し、
            // 呼出し側で全件を CurrentMailUnavailable の未評価として扱わせる。
            Trace.TraceError($"[CampaignRelationCoordinator] 今回のメール({mailId})を取得できませんでした: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Failed items carry no Result, so consumers must check Status before reading it.
    /// </summary>
    private static CandidateRelationEvaluation NotEvaluated(string candidateMailId, CandidateRelationFailureReason reason)
        => new(candidateMailId, CandidateRelationStatus.NotEvaluated, Result: null, reason);
}
