using System.Text;
using System.Text.RegularExpressions;
using MailAnalyzer.Core;

namespace MailAnalyzer.Readers.Eml;

// RFC 8601 scanner for `smtp.mailfrom`. Walks the raw header value from the given index
// (marking the end of a `spf=` token) up to the end of that result, then extracts the
// property value and reduces it to a validated, lowercased domain.
internal static class SpfMailFromDomainParser
{
    // Captures stop at `;`, `"` or whitespace outside quoted strings.
    private static readonly Regex MailFromPattern = new(
        @"(?<![A-Za-z0-9.\-])smtp\.mailfrom=(?<value>(?:""(?:[^""\\]|\\.)*""|[^\s;""])*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    private const string HeaderJoiner = " | ";

    private const int MaxSegmentLength = 4096;

    public static string? Extract(string? authenticationResults, int spfTokenIndex)
    {
        // The index must fall inside the header, otherwise nothing is read.
        if (string.IsNullOrEmpty(authenticationResults) || spfTokenIndex < 0 || spfTokenIndex >= authenticationResults.Length)
        {
            return null;
        }

        var segment = ReadSegment(authenticationResults!, spfTokenIndex);
        var match = MailFromPattern.Match(segment);
        return match.Success ? ToDomain(match.Groups["value"].Value) : null;
    }

    // Only unwraps values that are wholly quoted (the opening " closes at the end).
    private static string UnquoteWholeValue(string value)
    {
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
        {
            return value;
        }

        // Pair-walk: detect a stray close `"` before the final one.
        for (int i = 1; i < value.Length - 1; i++)
        {
            // Skipping the escaped char keeps \" from counting as a stray close.
            if (value[i] == '\\') { i++; continue; }
            if (value[i] == '"') { return value; } // stray close "
        }

        return Unescape(value[1..^1]);
    }

    // Forward scan from the given index; comments are replaced by a space, quoted strings are copied,
    // and copying stops at `;`, a ` | ` separator, or MaxSegmentLength.
    private static string ReadSegment(string s, int start)
    {
        var sb = new StringBuilder();
        int commentDepth = 0;
        bool inQuotedString = false;
        // The length cap bounds the input handed to the regex.
        for (int i = start; i < s.Length && sb.Length < MaxSegmentLength; i++)
        {
            char ch = s[i];

            if (inQuotedString)
            {
                sb.Append(ch);
                // Copy the escaped char too, so \" does not end the quoted string.
                if (ch == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); }
                else if (ch == '"') { inQuotedString = false; }
                continue;
            }

            if (commentDepth > 0)
            {
                // An escaped char is skipped so \) does not close the comment.
                if (ch == '\\') { i++; continue; }
                if (ch == '(') { commentDepth++; }
                else if (ch == ')') { commentDepth--; }
                continue;
            }

            // The space keeps tokens on either side apart, so "a(x)b" reads as "a b".
            if (ch == '(') { commentDepth = 1; sb.Append(' '); continue; }
            if (ch == '"') { inQuotedString = true; sb.Append(ch); continue; }
            if (ch == ';') { break; }
            // Stops at the " | " joiner between concatenated header values, so the scan never
            // reads into the next header. A bare | is kept.
            if (ch == '|' && i > 0 && s[i - 1] == ' ' && i + 1 < s.Length && s[i + 1] == ' ') { break; }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    // RFC 5322 quoted-pair: drop the escaping backslash.
    private static string Unescape(string quoted) => Regex.Replace(quoted, @"\\(.)", "$1");

    private static string? ToDomain(string raw)
    {
        // Trim before unquoting so the quotes sit at the ends, and again afterwards for padding
        // inside them.
        var v = UnquoteWholeValue(raw.Trim()).Trim();

        // Strip optional angle brackets.
        if (v.Length >= 2 && v[0] == '<' && v[^1] == '>')
        {
            v = v[1..^1].Trim();
        }

        if (v.Length == 0)
        {
            return null;
        }

        // The last @ wins, so "a@b"@example.com yields example.com.
        int at = v.LastIndexOf('@');
        string candidate;
        if (at >= 0)
        {
            var local = v[..at];
            if (local.Length == 0)
            {
                return null;
            }

            // An `@` in the local-part is only allowed inside a quoted local-part.
            if (local.Contains('@') && (local.Length < 2 || local[0] != '"' || local[^1] != '"'))
            {
                return null;
            }

            candidate = v[(at + 1)..];
        }
        else
        {
            // A value without @ is taken as a bare domain.
            candidate = v;
        }

        return NormalizeDomain(candidate);
    }

    private static string? NormalizeDomain(string candidate)
    {
        // Trailing dots are stripped; interior `..` is rejected by the empty-label check.
        var v = candidate.Trim().TrimEnd('.').ToLowerInvariant();
        // The 253 limit is checked after trailing dots are removed.
        if (v.Length > 253 || v.Length == 0)
        {
            return null;
        }

        var labels = v.Split('.');
        // A single label such as "localhost" is rejected.
        if (labels.Length < 2)
        {
            return null;
        }

        foreach (var label in labels)
        {
            if (label.Length > 63 || label.Length == 0)
            {
                return null;
            }

            if (label[0] == '-' || label[^1] == '-')
            {
                return null;
            }

            if (!label.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_'))
            {
                return null;
            }
        }

        // Reject an all-numeric TLD.
        var tld = labels[^1];
        // This rejects dotted IPv4 literals such as 1.2.3.4.
        if (tld.All(char.IsAsciiDigit))
        {
            return null;
        }

        return v;
    }
}
