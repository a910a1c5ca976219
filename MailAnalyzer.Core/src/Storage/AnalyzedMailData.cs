/*
 * Holds one analyzed mail's extracted data as an immutable record: a hash and format of the raw
 * file, header and address values alongside separate normalized copies, authentication results,
 * and lists of recipients, received headers, source IP candidates, URLs, attachments and parse
 * warnings. Values are set only through object initializers, and nothing here computes or checks
 * them.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

/// <summary>
/// Record equality compares the list properties by reference, so two instances with equal list
/// contents but different list objects are not equal.
/// </summary>
public sealed record AnalyzedMailData
{
    /// <summary>
    /// This and SourceFormat are required, so an initializer that omits either fails to compile;
    /// their format is not checked.
    /// </summary>
    public required string RawFileSha256 { get; init; }

    public required string SourceFormat { get; init; }

    public string? SourceFileName { get; init; }

    public string? SourceFilePath { get; init; }

    public string? MessageId { get; init; }

    public DateTimeOffset? MailDate { get; init; }

    public string? FromAddress { get; init; }

    public string? FromAddressNormalized { get; init; }

    public string? FromDisplayName { get; init; }

    public string? FromDisplayNameNormalized { get; init; }

    public string? FromDomain { get; init; }

    public string? ReplyTo { get; init; }

    public string? ReplyToNormalized { get; init; }

    public string? ReplyToDomain { get; init; }

    public string? ReturnPath { get; init; }

    public string? ReturnPathNormalized { get; init; }

    public string? ReturnPathDomain { get; init; }

    /// <summary>
    /// Every list property defaults to an empty array, so unset lists read as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<StoredMailRecipient> Recipients { get; init; } =
        Array.Empty<StoredMailRecipient>();

    public string? Subject { get; init; }

    public string? SubjectNormalized { get; init; }

    public int? TextBodyLength { get; init; }

    public bool HtmlBodyExists { get; init; }

    public IReadOnlyList<string> ReceivedHeaders { get; init; } =
        Array.Empty<string>();

    public IReadOnlyList<StoredSourceIpCandidate> SourceIpCandidates { get; init; } =
        Array.Empty<StoredSourceIpCandidate>();

    public string? AuthenticationResults { get; init; }

    public string? SpfResult { get; init; }

    public string? DkimResult { get; init; }

    public string? DmarcResult { get; init; }

    public string? SpfMailFromDomain { get; init; }

    public string? DkimSignatureDomain { get; init; }

    public string? DmarcHeaderFromDomain { get; init; }

    public string? XMailer { get; init; }

    public string? XMailerNormalized { get; init; }

    public string? UserAgent { get; init; }

    public string? UserAgentNormalized { get; init; }

    public IReadOnlyList<StoredMailUrl> Urls { get; init; } =
        Array.Empty<StoredMailUrl>();

    public IReadOnlyList<StoredMailAttachment> Attachments { get; init; } =
        Array.Empty<StoredMailAttachment>();

    public IReadOnlyList<StoredParseWarning> ParseWarnings { get; init; } =
        Array.Empty<StoredParseWarning>();

    /// <summary>
    /// Unlike the lists, this has no default and stays null unless set.
    /// </summary>
    public ContentFingerprint? ContentFingerprint { get; init; }
}
