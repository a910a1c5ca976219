using System;
using System.Collections.Generic;

namespace MailAnalyzer.Core.Terms;

/// <summary>
/// Decides whether the tool may start. The result carries the go/no-go flag, an exit code (3 for
/// invalid terms, 4 for an abandoned save, 0 otherwise) and the trace of states passed.
/// </summary>
public sealed class TermsConsentGate
{
    private readonly Func<TermsDocumentLoadResult> _loadDocument;
    private readonly TermsConsentStore _store;
    private readonly ITermsConsentPrompt _prompt;
    private readonly Func<DateTimeOffset> _clock;

    public TermsConsentGate(
        Func<TermsDocumentLoadResult> loadDocument,
        TermsConsentStore store,
        ITermsConsentPrompt prompt,
        Func<DateTimeOffset>? clock = null)
    {
        _loadDocument = loadDocument ?? throw new ArgumentNullException(nameof(loadDocument));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    public TermsGateResult Run()
    {
        var trace = new List<TermsGateState>();

        // The terms document is checked before the consent record, so invalid terms end the run
        // with code 3 even when a valid consent file exists.
        var loaded = _loadDocument();
        if (loaded.IsSuccess is false)
        {
            // 状態表示5規約確認前文書不正
            trace.Add(TermsGateState.TermsInvalid);
            _prompt.ReportTermsError(loaded);
            // 遷移7規約不正の終了
            trace.Add(TermsGateState.Exited);
            return new TermsGateResult(false, 3, trace);
        }

        var document = loaded.Document!;
        // 状態表示6規約確認後 / ガード1規約有効
        trace.Add(TermsGateState.TermsVerified);

        var load = _store.Load();
        TermsConsentReason? reason;
        switch (load.Status)
        {
            case TermsConsentLoadStatus.Valid:
                // Consent carries over while the major version matches the current document, so a
                // change elsewhere in the version does not ask again.
                if (load.Record!.TermsVersion.IsSameMajor(document.Version))
                {
                    // 状態表示11適合済み / 遷移11適合済み
                    trace.Add(TermsGateState.ConsentValid);
                    return new TermsGateResult(true, 0, trace);
                }

                // 遷移10同意破棄 / ガード4メジャー不一致
                trace.Add(TermsGateState.MajorVersionMismatch);
                reason = TermsConsentReason.MajorVersionChanged;
                break;
            case TermsConsentLoadStatus.Missing:
                // 遷移8未同意 / ガード2同意レコード不在
                trace.Add(TermsGateState.NotConsented);
                reason = TermsConsentReason.FirstConsent;
                break;
            // Corrupt and Unreadable both land here. Either way the user is asked again with the
            // same reason.
            default:
                trace.Add(TermsGateState.ConsentCorrupt);
                reason = TermsConsentReason.PreviousConsentUnusable;
                break;
        }

        if (_prompt.RequestConsent(document, reason!.Value) is not TermsConsentDecision.Agree)
        {
            // 遷移9拒否の終了 / ガード5拒否
            trace.Add(TermsGateState.Declined);
            trace.Add(TermsGateState.Exited);
            // Declining is not an error, so it exits with code 0, separate from codes 3 and 4.
            return new TermsGateResult(false, 0, trace);
        }

        // 状態表示10同意選択後 / ガード6同意
        trace.Add(TermsGateState.Agreed);

        // Repeats only while the user chooses Retry. Each attempt builds a new record from the
        // clock, so the stored time is that of the attempt that succeeded.
        while (true)
        {
            var record = TermsConsentRecord.Create(document.Version, document.Sha256, _clock());
            var save = _store.Save(record);
            if (save.IsSuccess)
            {
                // 状態表示11適合済み / 遷移12保存成功の遷移 / ガード7保存成功
                trace.Add(TermsGateState.SaveSucceeded);
                return new TermsGateResult(true, 0, trace);
            }

            // 状態表示9保存失敗
            trace.Add(TermsGateState.SaveFailed);
            if (_prompt.ReportSaveFailure(save) is not TermsSaveFailureChoice.Retry)
            {
                // 遷移13終了の終了 / ガード9終了選択
                trace.Add(TermsGateState.Exited);
                return new TermsGateResult(false, 4, trace);
            }

            // 遷移14再試行 / ガード8リトライ選択
            trace.Add(TermsGateState.SaveRetry);
        }
    }
}
