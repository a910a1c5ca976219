/*
 * Enumerations for the terms-of-use gate: why consent is requested, why the terms document failed
 * to load, the states the gate passes through, and the user's choice after a failed save.
 */
namespace MailAnalyzer.Core.Terms;

/// <summary>同意を求める理由。</summary>
public enum TermsConsentReason
{
    FirstConsent,
    PreviousConsentUnusable,
    MajorVersionChanged,
}

/// <summary>利用案内文書の読み込みの失敗。</summary>
public enum TermsDocumentError
{
    /// <summary>
    /// None is zero, so a default error value means no error.
    /// </summary>
    None,
    NotFound,
    Unreadable,
    TooLarge,
    InvalidEncoding,
    VersionMissing,
    VersionInvalid,
    VersionMismatch,
    HashMismatch,
}

/// <summary>利用案内の確認手順の状態。</summary>
public enum TermsGateState
{
    TermsVerified,
    TermsInvalid,
    ConsentValid,
    NotConsented,
    ConsentCorrupt,
    MajorVersionMismatch,
    Agreed,
    Declined,
    SaveSucceeded,
    SaveFailed,
    SaveRetry,
    Exited,
}

/// <summary>保存に失敗したときの利用者の選択。</summary>
public enum TermsSaveFailureChoice
{
    /// <summary>
    /// Exit is zero, so a default choice exits rather than retries.
    /// </summary>
    Exit,
    Retry,
}
