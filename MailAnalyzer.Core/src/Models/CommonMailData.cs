/*
 * Holds the facts gathered from one mail file as an init-only object that can't change after
 * construction. Source identity is required, while header, authentication, body, URL and
 * attachment fields are optional and stay null or empty when not supplied.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>
/// The immutable facts layer for one mail: authentication fields, decoded bodies,
/// delivery headers, extracted URLs/domains, and attachment metadata.
/// </summary>
/// <remarks>
/// Claim-only fields (DisplayName, FromAddress, ReplyTo) hold the message's own
/// self-reported mailbox claims only.
/// </remarks>
public sealed class CommonMailData
{
    /// <summary>
    /// These four members are required, so an object initializer that omits any of them fails to
    /// compile.
    /// </summary>
    public required string SourceFilePath { get; init; }
    public required string SourceFileName { get; init; }
    public required string RawFileSha256 { get; init; }
    public required string SourceFormat { get; init; }
    public string? DisplayName { get; init; }
    public string? FromAddress { get; init; }
    public string? ReplyTo { get; init; }
    public string? ReturnPath { get; init; }
    public string? Subject { get; init; }
    public DateTimeOffset? Date { get; init; }
    public string? MessageId { get; init; }
    /// <summary>
    /// Every list member defaults to an empty array, so a reader sees zero items rather than null
    /// when the list is not set.
    /// </summary>
    public IReadOnlyList<MailAddressInfo> ToAddresses { get; init; } = Array.Empty<MailAddressInfo>();
    public IReadOnlyList<MailAddressInfo> CcAddresses { get; init; } = Array.Empty<MailAddressInfo>();
    public IReadOnlyList<string> ReceivedHeaders { get; init; } = Array.Empty<string>();
    public IReadOnlyList<SourceIpCandidate> SourceIpCandidates { get; init; } = Array.Empty<SourceIpCandidate>();
    public string? AuthenticationResults { get; init; }
    public string? SpfResult { get; init; }
    public string? DkimResult { get; init; }
    public string? DmarcResult { get; init; }
    public string? SpfMailFromDomain { get; init; }
    public string? DkimSignatureDomain { get; init; }
    public string? DmarcHeaderFromDomain { get; init; }
    /// <summary>
    /// Starts as ServerSpamHeaders.None rather than null when no value is given.
    /// </summary>
    public ServerSpamHeaders ServerSpam { get; init; } = ServerSpamHeaders.None;
    public string? XMailer { get; init; }
    public string? UserAgent { get; init; }
    /// <summary>Decoded text body, never a raw MIME blob.</summary>
    public string? TextBody { get; init; }
    /// <summary>
    /// Only a flag: unlike TextBody, no HTML content is stored on this object.
    /// </summary>
    public bool HtmlBodyExists { get; init; }
    public IReadOnlyList<string> ExtractedUrls { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExtractedDomains { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AttachmentInfo> Attachments { get; init; } = Array.Empty<AttachmentInfo>();
    public IReadOnlyList<ParseWarning> ParseWarnings { get; init; } = Array.Empty<ParseWarning>();
    /// <summary>
    /// Left null unless set, so callers must check it before reading its body or attachment hashes.
    /// </summary>
    public ContentFingerprint? ContentFingerprint { get; init; }
}
