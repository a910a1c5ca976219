/*
 * Enumerations that describe findings and what they are based on: finding category and severity,
 * the request kinds read from a body, the result of checking against registered data,
 * parse-warning severity, the overall classification of a mail, risk viewpoints, signature
 * confidence and URL purpose. Each is numbered from zero in declaration order, so the first member
 * is also the default value.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>所見の分類。</summary>
public enum FindingCategory
{
    Impersonation,
    Authentication,
    Intent,
    Url,
    Bec,
    Information,
}

/// <summary>所見の重さ。</summary>
public enum FindingSeverity
{
    /// <summary>
    /// Declared from Info up to HighWarning, so a higher number means a heavier finding.
    /// </summary>
    Info,
    Caution,
    Warning,
    HighWarning,
}

/// <summary>本文から読み取れる要請の種類。</summary>
public enum IntentCategory
{
    /// <summary>
    /// MoneyRequest is zero, so a default IntentCategory reads as a money request.
    /// </summary>
    MoneyRequest,
    BankAccountChange,
    Invoice,
    GiftCardPurchase,
    CredentialRequest,
    PasswordChangeRequest,
    LoginRedirect,
    PersonalInfoRequest,
    ConfidentialInfoRequest,
    ExternalChatRedirect,
    QrRedirect,
    PhoneRedirect,
    AttachmentRedirect,
    SecrecyRequest,
    UrgencyPressure,
    VoteOrSupportRequest,
    AuthCodeShareRequest,
    AccountRecoveryCooperationRequest,
    ImpersonatedFriendRequest,
}

/// <summary>登録情報との照合結果。</summary>
public enum MatchResult
{
    /// <summary>
    /// NotRegistered is zero, so a default MatchResult means not registered rather than Unknown.
    /// </summary>
    NotRegistered,
    Matched,
    Contradicted,
    Unknown,
}

/// <summary>読み取り時の警告の重さ。</summary>
public enum ParseWarningSeverity
{
    Info,
    Warning,
    Error,
}

/// <summary>メール全体の主分類。</summary>
public enum PrimaryClassification
{
    /// <summary>
    /// OwnCompanyImpersonationSuspected is zero, so a default PrimaryClassification is that value,
    /// not NoNotableFindings.
    /// </summary>
    OwnCompanyImpersonationSuspected,
    PartnerImpersonationSuspected,
    BrandImpersonationSuspected,
    AccountCompromiseSuspected,
    OtherSuspiciousMailSuspected,
    NoNotableFindings,
    ServerSpamJudged,
}

/// <summary>危険の観点。</summary>
public enum RiskCategory
{
    Identity,
    Authentication,
    Routing,
    LinkChannel,
    RequestContent,
    Attachment,
}

/// <summary>署名の確からしさ。</summary>
public enum SignatureConfidence
{
    None,
    Medium,
    High,
}

/// <summary>URL の用途。</summary>
public enum UrlPurpose
{
    /// <summary>
    /// Unknown is zero and therefore the default purpose.
    /// </summary>
    Unknown,
    GeneralWeb,
    CompanyInfo,
    SocialMedia,
    FileShare,
    Download,
    View,
    Login,
    Authentication,
    Payment,
    Upload,
    Chat,
}
