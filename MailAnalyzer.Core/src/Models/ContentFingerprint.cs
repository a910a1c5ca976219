namespace MailAnalyzer.Core.Models;

/// <summary>
/// Content fingerprint: per-part hashes packed into body and attachments groups. Kept
/// distinct from AttachmentInfo.Sha256 (raw attachment bytes).
/// </summary>
public sealed record ContentFingerprint(
    int Version,
    BodyFingerprint Body,
    AttachmentsFingerprint Attachments)
{
    /// <summary>
    /// A const value is copied into referencing assemblies at compile time, so after changing it,
    /// rebuild every consumer or they keep the old number.
    /// </summary>
    public const int CurrentVersion = 1;
}

/// <summary>
/// PlainHash/HtmlHash: hashes over the plain and HTML body parts, with the number of
/// parts of each kind.
/// </summary>
public sealed record BodyFingerprint(
    string? PlainHash,
    string? HtmlHash,
    int PlainPartCount,
    int HtmlPartCount);

/// <summary>
/// Hash: one hash over the attachment parts, with the number of attachments.
/// </summary>
public sealed record AttachmentsFingerprint(string Hash, int Count);
