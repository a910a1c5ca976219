using System.Text.RegularExpressions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// Separates the body into main text and a signature block. High confidence is limited to explicit delimiters such as "--" and horizontal rule lines.
/// </summary>
public static class SignatureDetector
{
    private static readonly Regex HorizontalRuleLine = new(
        @"^[-_=]{10,}$",
        RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);
    private static readonly Regex PhoneLikePattern = new(
        @"\d{2,4}-\d{2,4}-\d{3,4}",
        RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);
    private static readonly Regex PostalCodePattern = new(
        @"\d{3}-\d{4}",
        RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);
    private static readonly Regex UrlPattern = new(
        @"https?://",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    private const int MaxTrailingScanLines = 20;
    private const int MaxSignatureBlockLines = 12;
    private const int MinFeatureCategoriesForMediumConfidence = 2;

    public static (string MainText, string? SignatureBlock, SignatureConfidence Confidence) Split(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            // A null or empty body is returned unchanged.
            return (body, null, SignatureConfidence.None);
        }

        // Splitting on '\n' alone leaves '\r' on CRLF lines. The tests trim it, but the joined
        // main and signature text keep it.
        var lines = body.Split('\n');

        var explicitIndex = FindExplicitDelimiterIndex(lines);
        if (explicitIndex >= 0)
        {
            var main = string.Join("\n", lines.Take(explicitIndex));
            // The delimiter line itself goes at the start of the signature block.
            var signature = string.Join("\n", lines.Skip(explicitIndex));
            return (main, signature, SignatureConfidence.High);
        }

        var trailingBlankIndex = FindTrailingBlankLineIndex(lines);
        if (trailingBlankIndex >= 0)
        {
            var candidateLines = lines.Skip(trailingBlankIndex + 1).ToArray();
            // The block below the blank line must have 1 to 12 lines and show at least two
            // distinct feature categories.
            if (candidateLines.Length > 0
                && candidateLines.Length <= MaxSignatureBlockLines
                && CountDistinctSignatureFeatures(candidateLines) >= MinFeatureCategoriesForMediumConfidence)
            {
                var main = string.Join("\n", lines.Take(trailingBlankIndex));
                var signature = string.Join("\n", candidateLines);
                return (main, signature, SignatureConfidence.Medium);
            }
        }

        return (body, null, SignatureConfidence.None);
    }

    private static int FindExplicitDelimiterIndex(string[] lines)
    {
        // The scan runs bottom-up, so the last delimiter in the body decides the split.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            // Normalize trailing \r (when the body is CRLF) before matching.
            var raw = lines[i].TrimEnd('\r');

            // Only an exact "--" or "-- " counts here. Horizontal rules are tested after trimming
            // surrounding whitespace and need 10 or more of '-', '_' or '='.
            if (raw == "--" || raw == "-- ")
            {
                return i;
            }

            var trimmed = raw.Trim();

            bool isDelimiter;
            try
            {
                isDelimiter = HorizontalRuleLine.IsMatch(trimmed);
            }
            catch (RegexMatchTimeoutException)
            {
                // On a timeout the line is treated as a non-delimiter and the scan moves on
                // upward.
                continue;
            }

            if (isDelimiter)
            {
                return i;
            }
        }

        return -1;
    }

    private static int FindTrailingBlankLineIndex(string[] lines)
    {
        // Only the last 20 lines are checked. Blank lines at the very end, such as the empty
        // last element of a body ending in a newline, are skipped, so the blank line found is the
        // one above the last block of text.
        var start = Math.Max(0, lines.Length - MaxTrailingScanLines);
        var end = lines.Length - 1;
        while (end >= start && string.IsNullOrWhiteSpace(lines[end].TrimEnd('\r')))
        {
            end--;
        }

        for (var i = end; i >= start; i--)
        {
            if (string.IsNullOrWhiteSpace(lines[i].TrimEnd('\r')))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Counts how many categories among phone numbers, email addresses, address (〒 or a postal code), company name, SNS, URL, and business hours appear in the pure text made from candidateLines' contents. If regex matching times out, that category is treated as not present, so the medium judgment is abandoned without throwing.
    /// </summary>
    private static int CountDistinctSignatureFeatures(IReadOnlyList<string> candidateLines)
    {
        var joined = string.Join("\n", candidateLines);

        var count = 0;

        // Each category adds at most 1 however often it appears. For example, "TEL" plus a URL
        // gives 2, which is enough for Medium.
        if (ContainsPattern(PhoneLikePattern, joined) || ContainsToken(joined, "TEL", "FAX", "携帯"))
        {
            count++;
        }

        if (ContainsToken(joined, "E-mail", "Email"))
        {
            count++;
        }

        // A number like 03-1234-5678 matches both PhoneLikePattern and PostalCodePattern, so on
        // its own it scores two categories.
        if (joined.Contains('〒') || ContainsPattern(PostalCodePattern, joined))
        {
            count++;
        }

        if (ContainsToken(joined, "株式会社", "(株)", "（株）", "有限会社"))
        {
            count++;
        }

        if (ContainsToken(joined, "LINE", "Instagram", "Facebook", "Twitter", "YouTube"))
        {
            count++;
        }

        if (ContainsPattern(UrlPattern, joined))
        {
            count++;
        }

        if (ContainsToken(joined, "営業時間"))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Tokens match as case-insensitive substrings anywhere in the text, not as whole words.
    /// </summary>
    private static bool ContainsToken(string text, params string[] tokens)
        => tokens.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));

    private static bool ContainsPattern(Regex pattern, string text)
    {
        try
        {
            return pattern.IsMatch(text);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
}
