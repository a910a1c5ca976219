/*
 * Records mail analysis outcomes into the analyzed-mail repository, but only outcomes that carry a
 * result, ended in Success or PartialSuccess, and have a raw-file SHA-256. Record checks
 * eligibility, maps the result and its status through AnalyzedMailMapper, and calls Save. Any
 * exception raised while mapping or saving becomes a Failed status instead of reaching the caller.
 * RecordBatch runs Record over the batch items in order and counts how many ended in each of the
 * three statuses.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

/// <summary>解析結果の保存結果の内訳。</summary>
/// <param name="Status">保存の試行結果。</param>
/// <param name="SaveResult"><paramref name="Status"/> が
/// <see cref="AnalysisHistoryRecordStatus.Saved"/> のときのみ設定される。それ以外は null。</param>
public sealed record AnalysisHistoryRecordResult(
    AnalysisHistoryRecordStatus Status,
    AnalyzedMailSaveResult? SaveResult);

/// <summary>バッチ全項目の保存結果と、その件数内訳。</summary>
/// <param name="Items">入力の batch項目順に対応する、保存結果の項目別内訳。</param>
/// <param name="SavedCount"><see cref="AnalysisHistoryRecordStatus.Saved"/> の件数。</param>
/// <param name="NotEligibleCount"><see cref="AnalysisHistoryRecordStatus.NotEligible"/> の件数。</param>
/// <param name="FailedCount"><see cref="AnalysisHistoryRecordStatus.Failed"/> の件数。</param>
public sealed record AnalysisHistoryBatchSummary(
    IReadOnlyList<AnalysisHistoryRecordResult> Items,
    int SavedCount,
    int NotEligibleCount,
    int FailedCount);

/// <summary>
/// 解析結果の解析履歴への記録を担う。
/// <see cref="Models.AnalysisResult"/> を <see cref="IAnalyzedMailRepository.Save"/> へ渡す経路は
/// この型を通じて一つに保つ。
/// </summary>
public sealed class AnalysisHistoryRecorder
{
    private readonly IAnalyzedMailRepository _repository;

    public AnalysisHistoryRecorder(IAnalyzedMailRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// 単一の解析結果の保存対象条件を検査し、条件を満たすときだけ保存する。
    /// 保存対象外のときは保存を呼び出さず
    /// <see cref="AnalysisHistoryRecordStatus.NotEligible"/> を返す。
    /// </summary>
    public AnalysisHistoryRecordResult Record(MailAnalysisOutcome outcome)
    {
        // Ineligible outcomes return before the try block, so Save is never called for them and no
        // error is traced.
        if (!IsEligible(outcome))
        {
            return new AnalysisHistoryRecordResult(AnalysisHistoryRecordStatus.NotEligible, null);
        }

        try
        {
            // The null-forgiving operator relies on IsEligible, which has already required Result
            // to be non-null.
            AnalysisResult result = outcome.Result!;
            AnalyzedMailSaveResult saveResult = _repository.Save(
                AnalyzedMailMapper.ToMailData(result.MailData),
                AnalyzedMailMapper.ToAnalysis(result, outcome.Status));
            return new AnalysisHistoryRecordResult(AnalysisHistoryRecordStatus.Saved, saveResult);
        }
        catch (Exception ex)
        {
            // DB書込の失敗が解析結果自体を変えてはならないため、ここで握り、呼び出し側へ失敗区分だけ返す。
            System.Diagnostics.Trace.TraceError(
                $"[{nameof(AnalysisHistoryRecorder)}] 解析履歴DBへの保存に失敗しました(解析結果自体には影響しません): {ex}");
            return new AnalysisHistoryRecordResult(AnalysisHistoryRecordStatus.Failed, null);
        }
    }

    /// <summary>
    /// バッチの全項目を一件ずつ <see cref="Record"/> へ渡して保存を試み、項目別の保存結果と
    /// その件数内訳を返す。1件の保存失敗は残りの項目の保存を止めない。
    /// </summary>
    public AnalysisHistoryBatchSummary RecordBatch(BatchAnalysisResult batchResult)
    {
        // ToList runs Record exactly once per item, so the three Count calls below reuse the
        // stored statuses instead of saving again. Each Record call turns a save exception into
        // Failed, so one bad item does not stop the rest. For example, items that end Saved,
        // NotEligible and Failed give counts 1, 1 and 1.
        var items = batchResult.Items.Select(i => Record(i.Outcome)).ToList();
        return new AnalysisHistoryBatchSummary(
            items,
            items.Count(i => i.Status == AnalysisHistoryRecordStatus.Saved),
            items.Count(i => i.Status == AnalysisHistoryRecordStatus.NotEligible),
            items.Count(i => i.Status == AnalysisHistoryRecordStatus.Failed));
    }

    /// <summary>`Success`/`PartialSuccess` で結果を得て、元ファイルのハッシュを持つ項目だけを保存対象とする。</summary>
    private static bool IsEligible(MailAnalysisOutcome outcome)
    {
        // The null test comes first, so Result.MailData is read only when Result exists. For
        // example, a PartialSuccess outcome with an empty RawFileSha256 is NotEligible.
        return outcome.Result is not null
            && (outcome.Status == MailAnalysisStatus.Success || outcome.Status == MailAnalysisStatus.PartialSuccess)
            && !string.IsNullOrEmpty(outcome.Result.MailData.RawFileSha256);
    }
}
