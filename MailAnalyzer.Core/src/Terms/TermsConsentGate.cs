/*
 * Decides whether the program may proceed by loading the terms document, checking the stored
 * consent against it, and asking for and saving a new consent when needed. Each step appends a
 * state to a trace list, which is returned in a TermsGateResult with a proceed flag and an exit
 * code. Consent is stored only after the prompt returns Agree. Saving repeats for as long as the
 * prompt answers Retry.
 */
namespace MailAnalyzer.Core.Terms;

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
        // The trace records states in the order they happen. For example, a first run that ends
        // with agreement and a good save gives TermsVerified, NotConsented, Agreed, SaveSucceeded.
        var trace = new List<TermsGateState>();

        var loaded = _loadDocument();
        if (loaded.IsSuccess is false)
        {
            trace.Add(TermsGateState.TermsInvalid);
            _prompt.ReportTermsError(loaded);
            trace.Add(TermsGateState.Exited);
            return new TermsGateResult(false, TermsGateResult.ExitCodeTermsError, trace);
        }

        // The null-forgiving operator holds because IsSuccess is defined as Document being
        // non-null.
        var document = loaded.Document!;
        trace.Add(TermsGateState.TermsVerified);

        var load = _store.Load();
        TermsConsentReason? reason;
        switch (load.Status)
        {
            case TermsConsentLoadStatus.Valid:
                if (load.Record!.TermsVersion.IsSameMajor(document.Version))
                {
                    trace.Add(TermsGateState.ConsentValid);
                    return new TermsGateResult(true, TermsGateResult.ExitCodeProceed, trace);
                }

                trace.Add(TermsGateState.MajorVersionMismatch);
                reason = TermsConsentReason.MajorVersionChanged;
                break;
            case TermsConsentLoadStatus.Missing:
                trace.Add(TermsGateState.NotConsented);
                reason = TermsConsentReason.FirstConsent;
                break;
            // Unreadable and Corrupt, and any other status, end up here, so a file that cannot be
            // read is treated the same as a damaged one.
            default:
                trace.Add(TermsGateState.ConsentCorrupt);
                reason = TermsConsentReason.PreviousConsentUnusable;
                break;
        }

        // Every branch above either returns or assigns reason, so it has a value here. Any
        // decision other than Agree counts as declining.
        if (_prompt.RequestConsent(document, reason!.Value) is not TermsConsentDecision.Agree)
        {
            trace.Add(TermsGateState.Declined);
            trace.Add(TermsGateState.Exited);
            return new TermsGateResult(false, TermsGateResult.ExitCodeDeclined, trace);
        }

        trace.Add(TermsGateState.Agreed);

        // The number of attempts has no limit. The loop ends only on a successful save or on any
        // choice other than Retry.
        while (true)
        {
            // The record is rebuilt on each attempt, so the clock is read again and the saved time
            // is that of the attempt that succeeds.
            var record = TermsConsentRecord.Create(document.Version, document.Sha256, _clock());
            var save = _store.Save(record);
            if (save.IsSuccess)
            {
                trace.Add(TermsGateState.SaveSucceeded);
                return new TermsGateResult(true, TermsGateResult.ExitCodeProceed, trace);
            }

            trace.Add(TermsGateState.SaveFailed);
            if (_prompt.ReportSaveFailure(save) is not TermsSaveFailureChoice.Retry)
            {
                trace.Add(TermsGateState.Exited);
                return new TermsGateResult(false, TermsGateResult.ExitCodeSaveFailed, trace);
            }

            trace.Add(TermsGateState.SaveRetry);
        }
    }
}
