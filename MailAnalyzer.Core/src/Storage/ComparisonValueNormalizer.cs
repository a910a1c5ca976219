using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Storage;

/// <summary>Normalizes comparison fields for current SHA and historical correlation.</summary>
public static class ComparisonValueNormalizer
{
    /// <summary>
    /// The timeout bounds matching on long or crafted header text. NormalizeHeaderText catches the
    /// timeout and keeps the text uncollapsed.
    /// </summary>
    private static readonly Regex WhitespaceRun = new("\\s+", RegexOptions.Compiled, MailParsingLimits.RegexTimeout);

    /// <summary>Trims and lowercases an email address for equality comparison.</summary>
    public static string? NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        var value = address.Trim().Trim('<', '>').Trim();
        return value.Length == 0 ? null : value.ToLowerInvariant();
    }

    /// <summary>Extracts and lowercases the domain from an email address.</summary>
    public static string? ExtractDomain(string? address)
    {
        // Going through NormalizeAddress first treats bracketed and blank addresses the same way.
        // An empty domain result becomes null.
        var domain = DomainUtility.NormalizeDomain(DomainUtility.ExtractDomainFromAddress(NormalizeAddress(address)));
        return domain.Length > 0 ? domain : null;
    }

    /// <summary>Returns the comparison key of a display name, or null when empty.</summary>
    public static string? NormalizeDisplayName(string? displayName)
    {
        var value = NameNormalizer.ToComparisonKey(displayName);
        return value.Length == 0 ? null : value;
    }

    /// <summary>Collapses whitespace and lowercases a subject line.</summary>
    public static string? NormalizeSubject(string? subject) => NormalizeHeaderText(subject);

    /// <summary>Collapses whitespace and lowercases header text such as UA strings.</summary>
    public static string? NormalizeHeaderText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Bidi/format and invisible characters are stripped before NFKC so that
        // visually identical text compares equal.
        var normalized = BidiTextAnalyzer.StripFormattingAndInvisible(value);
        try
        {
            // NFKC folds compatibility forms, such as full-width letters to ASCII. Invalid UTF-16
            // throws here, and the text is then left unfolded so mapping does not fail.
            normalized = normalized.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException) { /* unpaired surrogate; keep the original characters */ }
        try
        {
            normalized = WhitespaceRun.Replace(normalized, " ");
        }
        catch (RegexMatchTimeoutException) { /* bounded regex timeout; keep the text as is */ }
        // Lowercasing runs after NFKC so folded characters are lowercased too. Text made only of
        // invisible characters ends as null.
        normalized = normalized.Trim().ToLowerInvariant();
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>Canonicalizes an IP literal so identical addresses match byte-for-byte.</summary>
    public static string? NormalizeIpAddress(string? ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return null;
        var value = ipAddress.Trim();
        // Parsing canonicalizes equivalent spellings, e.g. "2001:DB8:0:0::1" becomes
        // "2001:db8::1". Text that does not parse is kept, trimmed and lowercased, so it still
        // compares.
        return IPAddress.TryParse(value, out var parsed)
            ? parsed.ToString().ToLowerInvariant()
            : value.ToLowerInvariant();
    }

    /// <summary>Returns the lowercased host of an absolute URL, or null if unavailable.</summary>
    public static string? ExtractUrlHost(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Relative URLs, and absolute ones with an empty host, give null.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host.ToLowerInvariant()
            : null;
    }
}
