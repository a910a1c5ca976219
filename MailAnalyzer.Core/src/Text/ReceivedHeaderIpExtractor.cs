using System.Net;
using System.Text.RegularExpressions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// Extracts source IP candidates from the Received header chain. Only strings that parse as
/// real IPv4/IPv6 addresses are returned, with no scoring, ranking, or judgment.
/// </summary>
public static class ReceivedHeaderIpExtractor
{
    /// <summary>
    /// Whitespace, brackets, parentheses, angle brackets, semicolons and commas all split tokens,
    /// so a bracketed address such as "[addr]" comes out as the bare address text.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"[^\s\[\]\(\)<>;,]+",
        RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    private const int MaxExcerptLength = 200;

    public sealed record ExtractionResult(
        IReadOnlyList<SourceIpCandidate> Candidates,
        bool Truncated);

    /// <summary>
    /// Extracts IP candidates from the given Received header strings (order preserved) and returns at most maxCandidates candidates. When there are more than that, Extract stops adding candidates partway through, returns the partial list, and sets Truncated = true, rather than continuing the scan or throwing.
    /// </summary>
    public static ExtractionResult Extract(IReadOnlyList<string> receivedHeaders, int maxCandidates)
    {
        var candidates = new List<SourceIpCandidate>();
        var truncated = false;

        // The !truncated check ends the outer loop as well, after the inner break, so no later
        // header is scanned once the cap is hit.
        for (var i = 0; i < receivedHeaders.Count && !truncated; i++)
        {
            var header = receivedHeaders[i];
            if (string.IsNullOrEmpty(header))
            {
                continue;
            }

            try
            {
                foreach (Match match in TokenPattern.Matches(header))
                {
                    // Dots at either end, such as sentence punctuation, and the "IPv6:" tag of an
                    // address literal are stripped before the shape check. A single colon at
                    // either end, such as a trailing colon, is stripped too, but not the double
                    // colon that begins or ends a compressed IPv6 address such as "::1".
                    var token = match.Value.Trim('.');
                    if (token.StartsWith("IPv6:", StringComparison.OrdinalIgnoreCase)) token = token[5..];
                    if (!token.StartsWith("::", StringComparison.Ordinal)) token = token.TrimStart(':');
                    if (!token.EndsWith("::", StringComparison.Ordinal)) token = token.TrimEnd(':');
                    if (token.Length == 0 || !LooksLikeIpAddressShape(token))
                    {
                        continue;
                    }

                    if (!IPAddress.TryParse(token, out _))
                    {
                        continue;
                    }

                    // The cap is checked only after a token parses as an address, so Truncated
                    // means a real address beyond the limit was found. With maxCandidates 0, the
                    // first valid address sets it.
                    if (candidates.Count >= maxCandidates)
                    {
                        truncated = true;
                        break;
                    }

                    // The excerpt is the first 200 characters of the whole header, not the text
                    // around the match.
                    var excerpt = header.Length > MaxExcerptLength
                        ? header[..MaxExcerptLength]
                        : header;
                    candidates.Add(new SourceIpCandidate(token, i, excerpt));
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // A header that exceeds the regex time limit is skipped; candidates found so far are kept.
                continue;
            }
        }

        return new ExtractionResult(candidates, truncated);
    }

    /// <summary>
    /// Cheap pre-filter ahead of IPAddress.TryParse. In a token that passed TokenPattern (no brackets/parentheses/angle brackets/semicolons/commas), IPv4 means 3 '.' and IPv6 means 2 or more ':'. All other tokens are skipped without invoking IPAddress.TryParse.
    /// </summary>
    private static bool LooksLikeIpAddressShape(string token)
    {
        var dotCount = 0;
        var colonCount = 0;
        foreach (var c in token)
        {
            if (c == '.')
            {
                dotCount++;
            }
            else if (c == ':')
            {
                colonCount++;
            }
        }

        // A host like "mx.example.com" has 2 dots and is skipped. A token like "a.b.c.d" passes
        // this filter but then fails TryParse.
        return colonCount >= 2 || dotCount == 3;
    }
}
