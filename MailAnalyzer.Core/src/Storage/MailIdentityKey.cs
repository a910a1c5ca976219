using System.Security.Cryptography;
using System.Text;

namespace MailAnalyzer.Core.Storage;

/// <summary>Identity hashes for finding duplicate messages.</summary>
/// <remarks>Key: date header (UTC), sender address, subject and recipient list.</remarks>
public static class MailIdentityKey
{
    /// <summary>Version of the key layout, written into the hashed text.</summary>
    public const int CurrentVersion = 1;

    /// <summary>U+001F — separates the key parts in the hashed text.</summary>
    private const char Separator = '\u001F';

    /// <summary>The identity key, or <c>null</c> when the key is undefined.</summary>
    /// <remarks>Undefined = no date header, or a blank sender or subject: a message without a real identity key must
    /// not join a duplicate set by accident.</remarks>
    public static string? Compute(
        DateTimeOffset? dateHeaderUtc,
        string? from,
        string? subject,
        IEnumerable<string> toAddresses)
    {
        ArgumentNullException.ThrowIfNull(toAddresses);
        if (dateHeaderUtc is null)
        {
            return null;
        }
        // The sender is lower-cased but the subject is only trimmed, so subjects that differ in
        // case give different keys.
        var fromKey = from?.Trim().ToLowerInvariant() ?? "";
        var subjectKey = subject?.Trim() ?? "";
        if (fromKey.Length == 0 || subjectKey.Length == 0)
        {
            return null;
        }
        // The time is cut to whole seconds, so two times within the same second give the same
        // text.
        var dateKey = dateHeaderUtc.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // Recipient order counts. Null and blank entries are dropped, so ["a", " "] and ["a"] give
        // the same key.
        var recipients = string.Join("; ", toAddresses.Select(a => a?.Trim() ?? "").Where(a => a.Length > 0));
        // The version prefix is hashed too, so a layout change alters every key.
        return Sha256Hex(string.Join(
            Separator,
            "v" + CurrentVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            dateKey,
            fromKey,
            subjectKey,
            recipients));
    }

    /// <summary>SHA-256 over the <c>Received</c> header values in their given order; <c>null</c> when there are none.</summary>
    public static string? ComputeReceivedHeadersHash(IEnumerable<string> receivedHeadersInOrder)
    {
        ArgumentNullException.ThrowIfNull(receivedHeadersInOrder);
        var received = receivedHeadersInOrder.ToList();
        // Order counts; reversed headers give a different hash.
        return received.Count == 0 ? null : Sha256Hex(string.Join(Separator, received));
    }

    /// <summary>
    /// The result is 64 lower-case hex characters.
    /// </summary>
    private static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
