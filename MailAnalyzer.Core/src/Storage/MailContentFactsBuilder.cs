using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

/// <summary>
/// Builds <see cref="MailContentFacts"/> for one analyzed message from the parts the write path already has.
/// </summary>
/// <remarks>
/// <see cref="FromData"/> is the live path (parser output); <see cref="FromParts"/> is the path for already stored
/// parts. Both hand the same inputs to <c>MailContentFacts.Create</c>. When a warning code marks the URL or attachment
/// list as incomplete, that list is passed on as <c>null</c>; URLs and attachments use different code sets.
/// </remarks>
public static class MailContentFactsBuilder
{
    /// <summary>The warning codes that make the URL list incomplete.</summary>
    private static readonly HashSet<string> UrlIncompleteCodes = new(StringComparer.Ordinal)
    {
        "UrlListTruncated", "HtmlBodyTruncated", "BodyTruncated", "BodyExtractionFailed",
        "MimeDepthLimitReached", "MimeParseFailed", "MimeParseTimeout", "FileTooLarge", "FileReadFailed",
        "FileNotFound", "UnexpectedExtractionError",
    };

    /// <summary>The warning codes that make the attachment list incomplete. <b>No</b> <c>UrlListTruncated</c>.</summary>
    private static readonly HashSet<string> AttachmentIncompleteCodes = new(StringComparer.Ordinal)
    {
        "AttachmentCountTruncated", "AttachmentSizeUnavailable",
        "MimeDepthLimitReached", "MimeParseFailed", "MimeParseTimeout", "FileTooLarge", "FileReadFailed",
        "FileNotFound", "UnexpectedExtractionError",
    };

    /// <summary>Live path: from parser output.</summary>
    public static MailContentFacts FromData(AnalyzedMailData mail)
    {
        // A null message throws here rather than inside one of the lazy selectors below.
        ArgumentNullException.ThrowIfNull(mail);
        // The normalized URL is used when present and the raw URL otherwise. All three sequences
        // stay deferred until Create enumerates them.
        return FromParts(
            urls: mail.Urls.Select(u => u.NormalizedUrl ?? u.RawUrl),
            attachments: mail.Attachments.Select(a => (a.FileName, a.ContentType, a.SizeBytes)),
            warningCodes: mail.ParseWarnings.Select(w => w.Code),
            fingerprint: mail.ContentFingerprint);
    }

    /// <summary>From stored parts: URLs, attachments, warning codes and the fingerprint.</summary>
    public static MailContentFacts FromParts(
        IEnumerable<string> urls,
        IEnumerable<(string? FileName, string? ContentType, long? SizeBytes)> attachments,
        IEnumerable<string> warningCodes,
        ContentFingerprint? fingerprint)
    {
        // Codes are matched by exact case, and the warning sequence is enumerated only once.
        var codes = warningCodes.ToHashSet(StringComparer.Ordinal);
        // The two checks are independent. UrlListTruncated voids only the URLs,
        // AttachmentCountTruncated voids only the attachments, and MIME or file failures void
        // both.
        var hasUrlIncomplete = codes.Overlaps(UrlIncompleteCodes);
        var hasAttachmentIncomplete = codes.Overlaps(AttachmentIncompleteCodes);
        // A null list marks the list as incomplete. An empty sequence stays a complete list with
        // no entries.
        return MailContentFacts.Create(
            hasUrlIncomplete ? null : urls,
            hasAttachmentIncomplete ? null : attachments,
            fingerprint);
    }
}
