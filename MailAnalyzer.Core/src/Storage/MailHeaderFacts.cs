using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Storage;

/// <summary>
/// A header value together with whether it is known: <c>(null, true)</c> is "known absent", <c>(null, false)</c> is "unknown".
/// </summary>
public readonly record struct HeaderValue(string? Value, bool IsKnown)
{
    public static HeaderValue Known(string? value) => new(value, true);

    /// <summary>
    /// Known(null) gives (null, true), meaning known absent.
    /// </summary>
    public static HeaderValue Unknown => new(null, false);
}

/// <summary>
/// The header-derived inputs of one analyzed message.
/// </summary>
public sealed record MailHeaderFacts
{
    /// <summary>
    /// Instances come only from Create, so the Cc trimming and filtering always apply.
    /// </summary>
    private MailHeaderFacts() { }

    /// <summary>The <c>Reply-To</c> address.</summary>
    public HeaderValue ReplyTo { get; private init; }

    /// <summary>The <c>Return-Path</c> address.</summary>
    public HeaderValue ReturnPath { get; private init; }

    /// <summary>The <c>From</c> display name.</summary>
    public HeaderValue FromDisplayName { get; private init; }

    /// <summary>The <c>Authentication-Results</c> header.</summary>
    public HeaderValue AuthenticationResults { get; private init; }

    /// <summary>Cc recipient values in header order, trimmed, with empty values dropped; <c>null</c> when the Cc set
    /// is not known.</summary>
    public IReadOnlyList<string>? Cc { get; private init; }

    /// <summary>
    /// A null Cc stays null (unknown). Otherwise the list is copied: [" a@x ", null, " "] becomes
    /// ["a@x"].
    /// </summary>
    public static MailHeaderFacts Create(
        HeaderValue replyTo,
        HeaderValue returnPath,
        HeaderValue fromDisplayName,
        HeaderValue authenticationResults,
        IEnumerable<string?>? cc) => new()
    {
        ReplyTo = replyTo,
        ReturnPath = returnPath,
        FromDisplayName = fromDisplayName,
        AuthenticationResults = authenticationResults,
        Cc = cc?.Select(c => c?.Trim() ?? "").Where(c => c.Length > 0).ToList(),
    };
}

/// <summary>
/// Producer side of <see cref="MailHeaderFacts"/>: nonempty values become known, trimmed values; blank values become
/// "known absent". When a warning code shows the header could not be read, every field is unknown.
/// </summary>
public static class MailHeaderFactsBuilder
{
    /// <summary>Parser codes after which the header values are unreliable or unknowable.</summary>
    private static readonly HashSet<string> NoHeaderCodes = new(StringComparer.Ordinal)
    {
        "MimeParseFailed", "MimeParseTimeout", "FileTooLarge", "FileReadFailed", "FileNotFound", "UnexpectedExtractionError",
    };

    /// <summary>Live path: from parser output, through the same <see cref="FromParts"/> used for stored parts.</summary>
    public static MailHeaderFacts FromData(AnalyzedMailData mail)
    {
        ArgumentNullException.ThrowIfNull(mail);

        // For each Cc recipient the address is used, or the display name when the address is
        // blank. Null display names are later dropped by Create.
        return FromParts(
            mail.ReplyTo,
            mail.ReplyToNormalized,
            mail.ReturnPath,
            mail.ReturnPathNormalized,
            mail.FromDisplayName,
            mail.AuthenticationResults,
            mail.Recipients.Where(r => r.Kind == MailRecipientKind.Cc).Select(r => string.IsNullOrWhiteSpace(r.Address)
                ? r.DisplayName
                : r.Address),
            mail.ParseWarnings.Select(w => w.Code));
    }

    /// <summary>From stored parts: the header columns, the Cc values and the warning codes.</summary>
    public static MailHeaderFacts FromParts(
        string? replyTo, string? replyToNormalized,
        string? returnPath, string? returnPathNormalized,
        string? fromDisplayName,
        string? authenticationResults,
        IEnumerable<string> cc,
        IEnumerable<string> warningCodes)
    {
        var codes = warningCodes.ToHashSet(StringComparer.Ordinal);
        // Any one of these codes makes every field unknown, not just the affected ones.
        bool headerUntrusted = codes.Overlaps(NoHeaderCodes);

        // RecipientsTruncated voids only the Cc list; the other fields stay known. A blank value
        // becomes known absent. A normalized address wins over the raw one and is trimmed but not
        // lower-cased.
        return MailHeaderFacts.Create(
            headerUntrusted ? HeaderValue.Unknown : HeaderValue.Known(Address(replyTo, replyToNormalized)),
            headerUntrusted ? HeaderValue.Unknown : HeaderValue.Known(Address(returnPath, returnPathNormalized)),
            headerUntrusted ? HeaderValue.Unknown : HeaderValue.Known(NullIfBlank(fromDisplayName)),
            headerUntrusted ? HeaderValue.Unknown : HeaderValue.Known(CollapseSpaces(authenticationResults)),
            headerUntrusted || codes.Contains("RecipientsTruncated") ? null : cc);
    }

    /// <summary>The normalized form if present; otherwise the raw value, lower-cased.</summary>
    private static string? Address(string? raw, string? normalized) => NullIfBlank(normalized)
        ?? NullIfBlank(raw)?.ToLowerInvariant();

    /// <summary>
    /// A whitespace-only value such as "  " counts as absent.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Trims the value and collapses every whitespace run, including folded line breaks, to one space.</summary>
    private static string? CollapseSpaces(string? value) => string.IsNullOrWhiteSpace(value)
        ? null
        : Regex.Replace(value.Trim(), @"\s+", " ", RegexOptions.None, MailParsingLimits.RegexTimeout);
}
