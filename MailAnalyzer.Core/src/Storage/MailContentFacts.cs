using System.Globalization;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

/// <summary>
/// Scan-time content facts carried alongside the fingerprint so the identity service can
/// compare the URL and attachment lists of two mails. A null list means unknown.
/// </summary>
public sealed record MailContentFacts
{
    /// <summary>
    /// Instances come only from Create, so the lists are always in normalized form.
    /// </summary>
    private MailContentFacts()
    {
    }

    /// <summary>Normalized distinct HTTP(S) URLs, ordinal-sorted.</summary>
    public IReadOnlyList<string>? Urls { get; private init; }

    /// <summary>Attachment metadata multiset, normalized and ordinal-sorted.</summary>
    public IReadOnlyList<string>? AttachmentMeta { get; private init; }

    /// <summary>Fingerprint recorded with the facts.</summary>
    public ContentFingerprint? Fingerprint { get; private init; }

    /// <summary>
    /// Builds content facts whose lists are normalized (trimmed, distinct or lowercased,
    /// ordinal-sorted) so equal lists compare identically. A null input list stays null
    /// (unknown); an <i>empty</i> list is a genuine "no URLs/attachments" fact.
    /// </summary>
    public static MailContentFacts Create(
        IEnumerable<string>? urls,
        IEnumerable<(string FileName, string ContentType, long? SizeBytes)>? attachments,
        ContentFingerprint? fingerprint)
    {
        var normalizedUrls = urls is null
            ? null
            : urls.Select(u => (u ?? "").Trim())
                .Where(u => u.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
        IReadOnlyList<string>? normalizedAttachments = null;
        if (attachments is not null)
        {
            // Only claim a known list when every element is known; otherwise it stays null.
            var list = attachments.ToList();
            // One null FileName or ContentType turns the whole list into unknown rather than a
            // partial known list.
            if (list.All(a => a.FileName is not null && a.ContentType is not null))
            {
                // Duplicates are kept, so two identical attachments differ from one.
                // ("Invoice.PDF", "application/pdf", 1024) becomes
                // "11:invoice.pdf|15:application/pdf|1024"; a null size leaves the last segment
                // empty.
                normalizedAttachments = list
                    .Select(a => $"{Canon(a.FileName)}|{Canon(a.ContentType)}|{a.SizeBytes?.ToString(CultureInfo.InvariantCulture)}")
                    .Order(StringComparer.Ordinal)
                    .ToList();
            }
        }
        return new MailContentFacts
        {
            Urls = normalizedUrls,
            AttachmentMeta = normalizedAttachments,
            Fingerprint = fingerprint,
        };
    }

    /// <summary>
    /// Length-prefixed segment: trimmed, lowercased invariantly, prefixed with its
    /// character count.
    /// </summary>
    private static string Canon(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        // The length prefix keeps a '|' inside a name or type from being read as a segment
        // boundary.
        return normalized.Length + ":" + normalized;
    }
}
