/*
 * Enumerations for deciding whether two stored records are the same mail: the basis of a match,
 * the verdict, and the reasons behind it. The reasons fall into groups separated by blank lines:
 * positive matches, field mismatches, missing fields, fields present on one side only, content
 * comparisons, header comparisons, and outcomes of the candidate search. A verdict can be
 * Undecidable or MultipleCandidates as well as a clear same or different.
 */
namespace MailAnalyzer.Core.Storage;

/// <summary>
/// 一致とみなす根拠。
/// </summary>
public enum MailIdentityBasis
{
    /// <summary>ファイルの同一性による。</summary>
    SameRawFile,

    /// <summary>Message-ID と他の根拠による照合。</summary>
    MessageIdWithEvidence,

    /// <summary>Message-ID によらない内容の照合。</summary>
    ContentWithoutMessageId,
}

/// <summary>
/// メールの同一性の判定。
/// </summary>
public enum MailIdentityVerdict
{
    /// <summary>一致と確信できる。</summary>
    SameMail,

    /// <summary>相違と確信できる。</summary>
    DifferentMail,

    /// <summary>一致とも相違とも確定できない。</summary>
    Undecidable,

    /// <summary>一致候補が複数あり、どれとも断定できない。</summary>
    MultipleCandidates,
}

/// <summary>同一性の判定に用いた観点。</summary>
public enum MailIdentityReason
{
    /// <summary>
    /// The first three reasons match the three MailIdentityBasis members by name.
    /// </summary>
    SameRawFileSha256,
    MessageIdMatchedWithEvidence,
    ContentMatchedWithoutMessageId,

    MessageIdMismatch,
    MessageIdOnOneSideOnly,
    FromMismatch,
    SubjectMismatch,
    ReceivedHashMismatch,
    DateMismatch,
    ToMismatch,

    MissingFrom,
    MissingSubject,
    MissingReceivedHash,
    MissingDate,
    MissingTo,

    DateOnOneSideOnly,
    ToOnOneSideOnly,

    ContentMatched,

    UrlSetMismatch,
    AttachmentMetaMismatch,

    BodyPlainMismatch,
    BodyHtmlMismatch,
    AttachmentContentMismatch,

    ContentFactsOnOneSideOnly,

    ContentFactsMissing,
    UrlsUnavailable,
    AttachmentMetaUnavailable,
    FingerprintNotComputed,
    FingerprintVersionMismatch,
    BodyNotComputed,
    BodyKindOnOneSideOnly,
    AttachmentContentNotComputed,

    ImportantHeadersMatched,
    ReplyToMismatch,
    ReturnPathMismatch,
    FromDisplayNameMismatch,
    CcMismatch,
    HeaderFactsMissing,
    HeaderFactsOnOneSideOnly,
    ReplyToUnavailable,
    ReturnPathUnavailable,
    FromDisplayNameUnavailable,
    CcUnavailable,
    CcOnOneSideOnly,
    AuthenticationResultsUnavailable,
    AuthenticationResultsOnOneSideOnly,
    AuthenticationResultsMismatch,

    /// <summary>
    /// These reasons describe the candidate set as a whole rather than a comparison of fields
    /// between two mails.
    /// </summary>
    NoCandidates,
    NoMatchingMail,
    MultipleMatchingMails,
}
