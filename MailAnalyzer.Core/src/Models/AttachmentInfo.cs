namespace MailAnalyzer.Core.Models;

/// <summary>
/// Attachment metadata only. No attachment bytes or file contents appear here. Sha256
/// is a hash of the raw attachment bytes, distinct from ContentFingerprint's
/// attachment hash.
/// </summary>
public sealed record AttachmentInfo(
    string FileName,
    string ContentType,
    long? SizeBytes,
    string? ContentDisposition = null,
    string? Sha256 = null);
