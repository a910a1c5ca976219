using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Storage;

/// <summary>Column mapping for the content fingerprint: <see cref="ToColumns"/> produces the persisted columns and
/// <see cref="FromColumns"/> reads them back.</summary>
public static class ContentFingerprintColumns
{
    /// <summary>The four positional columns, as one value — <see cref="ToColumns"/>' output and
    /// <see cref="FromColumns"/>' input.</summary>
    public sealed record Columns(int? Version, string? BodyPlainHash, string? BodyHtmlHash, string? AttachmentsHash);

    /// <summary>Fingerprint → the four persisted columns; <c>null</c> → all four null. Without a body facet both body
    /// columns are null; with one, a missing hash is stored as an empty string.</summary>
    public static Columns ToColumns(ContentFingerprint? fingerprint) => fingerprint is null
        ? new Columns(null, null, null, null)
        : new Columns(
            fingerprint.Version,
            fingerprint.Body is null ? null : fingerprint.Body.PlainHash ?? "",
            fingerprint.Body is null ? null : fingerprint.Body.HtmlHash ?? "",
            fingerprint.Attachments?.Hash);

    /// <summary>Persisted columns → the fingerprint. A null version reads back as <c>null</c>; both body columns null
    /// mean no body facet, and a null attachments column means no attachments facet. Empty body hashes read back as
    /// absent hashes.</summary>
    public static ContentFingerprint? FromColumns(Columns columns)
    {
        // The version alone decides whether a fingerprint exists. A row with hashes but no version
        // still reads as null.
        if (columns.Version is not { } version)
        {
            return null;
        }

        // The body facet exists if either body column is non-null, so ("", "") gives a facet with
        // both hashes absent. The columns hold no value for the last two arguments, so they follow
        // hash presence: 0 when absent, -1 when present.
        var body = columns.BodyPlainHash is null && columns.BodyHtmlHash is null
            ? null
            : new BodyFingerprint(
                string.IsNullOrEmpty(columns.BodyPlainHash) ? null : columns.BodyPlainHash,
                string.IsNullOrEmpty(columns.BodyHtmlHash) ? null : columns.BodyHtmlHash,
                string.IsNullOrEmpty(columns.BodyPlainHash) ? 0 : -1,
                string.IsNullOrEmpty(columns.BodyHtmlHash) ? 0 : -1);
        // An empty attachments hash is kept as is, unlike the body columns.
        var attachments = columns.AttachmentsHash is null
            ? null
            : new AttachmentsFingerprint(columns.AttachmentsHash, -1);

        return new ContentFingerprint(version, body, attachments);
    }
}
