/*
 * UI-facing prompt for the terms check: it asks for consent with a reason, reports a terms load
 * error, and asks whether to retry or exit.
 */
namespace MailAnalyzer.Core.Terms;

/// <summary>
/// 利用案内を表示し、確認の操作を受け取る口。表示は UI で行う。
/// </summary>
public interface ITermsConsentPrompt
{
    /// <summary>
    /// 利用案内を表示し、同意するかを返す。
    /// </summary>
    TermsConsentDecision RequestConsent(TermsDocument document, TermsConsentReason reason);

    void ReportTermsError(TermsDocumentLoadResult error);

    TermsSaveFailureChoice ReportSaveFailure(TermsConsentSaveResult failure);
}

/// <summary>
/// Decline is zero, so an unset decision counts as declining.
/// </summary>
public enum TermsConsentDecision
{
    Decline,
    Agree,
}
