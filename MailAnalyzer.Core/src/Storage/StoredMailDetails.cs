namespace MailAnalyzer.Core.Storage;

// These records preserve the per-mail details stored beside an analyzed mail: its
// recipients, received header addresses, URLs, attachments and parse warnings. They are
// stored-mail values, not analysis output, so they do not depend on analysis types.

/// <summary>
/// A stored <c>To</c>, <c>Cc</c>, or <c>Bcc</c> recipient preserved with its
/// display name and parsed and normalized addresses.
/// </summary>
/// <param name="Kind">The role the recipient had on the mail.</param>
/// <param name="DisplayName">The display name parsed from the header, or null.</param>
/// <param name="Address">The parsed address as it appeared in the mail.</param>
/// <param name="AddressNormalized">The trusted lowercase address used for grouping.</param>
public sealed record StoredMailRecipient(
    MailRecipientKind Kind,
    string? DisplayName,
    string? Address,
    string? AddressNormalized);

/// <summary>
/// One literal address copied from a received-header clause, preserved for auditable
/// source candidate selection (which address was raw, private, skipped, or chosen).
/// </summary>
/// <param name="IpAddress">The literal IPv4 or IPv6 address text as it appeared.</param>
/// <param name="ReceivedHeaderIndex">The zero-based index of the <c>Received</c> header.</param>
/// <param name="SourceHeaderExcerpt">The matched literal preserved for source candidate inspection.</param>
/// <param name="IpAddressNormalized">The normalized address, when supplied.</param>
public sealed record StoredSourceIpCandidate(
    string IpAddress,
    int ReceivedHeaderIndex,
    string SourceHeaderExcerpt,
    string? IpAddressNormalized = null);

/// <summary>
/// A stored URL from the body plaintext or a safe HTML anchor href, preserved for
/// later analysis reconstruction.
/// </summary>
/// <param name="RawUrl">The exact matched URL text as it appeared.</param>
/// <param name="Host">The host exactly as it appeared in the URL text.</param>
/// <param name="NormalizedUrl">A lowercase scheme and host with the rest of the URL unchanged, when supplied.</param>
/// <param name="RegistrableDomain">The conservative registrable domain, when supplied.</param>
/// <param name="PathPattern">A public form with letters and digits masked, when supplied.</param>
public sealed record StoredMailUrl(
    string RawUrl,
    string Host,
    string? NormalizedUrl = null,
    string? RegistrableDomain = null,
    string? PathPattern = null);

/// <summary>
/// An explicit multipart attachment part preserved with only observable public fields.
/// </summary>
/// <param name="FileName">The decoded filename.</param>
/// <param name="ContentType">The descriptive content type.</param>
/// <param name="SizeBytes">The decoded byte count in bytes, when supplied.</param>
/// <param name="ContentDisposition">The content-disposition kind such as <c>attachment</c> or <c>inline</c>.</param>
/// <param name="Sha256">The SHA-256 of the decoded body bytes, when supplied.</param>
public sealed record StoredMailAttachment(
    string? FileName,
    string? ContentType,
    long? SizeBytes,
    string? ContentDisposition,
    string? Sha256 = null);

/// <summary>
/// A stored parser warning safe to carry with a stored mail; it names a severity,
/// field, and code without exposing internals or raw matched input.
/// </summary>
/// <param name="Code">The stable public warning code.</param>
/// <param name="Severity">The stable public severity name.</param>
/// <param name="Field">The public field the warning indicates, when supplied.</param>
/// <param name="Message">The public message text, when supplied.</param>
/// <param name="IndicatesIncompleteAnalysis">True when the warning indicates incomplete analysis.</param>
public sealed record StoredParseWarning(
    string Code,
    string Severity,
    string? Field,
    string? Message,
    bool IndicatesIncompleteAnalysis);
