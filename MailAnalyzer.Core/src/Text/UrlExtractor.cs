/*
 * Collects raw http/https URL strings in three passes: URL attributes in the HTML body, CSS url()
 * values in the HTML body, then bare URLs in the plain-text body. Extract shares one result list
 * and one case-insensitive seen set across the passes, so a URL found twice is kept once, at its
 * first position. A regex timeout, or a new URL arriving after maxUrls are stored, ends the
 * current pass and skips the later ones. ExtractDomains then turns collected strings into distinct
 * lowercase host names.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// Extracts URLs from http/https values in HTML attributes (href/src/action, etc.), url() under style attributes or style tags, and bare URLs in plain text. They are raw strings only; host parsing and domain decomposition are done separately by ExtractDomains.
/// </summary>
public static class UrlExtractor
{
    /// <summary>
    /// The three alternatives capture a double-quoted, single-quoted or unquoted value in groups 1
    /// to 3. Values that are not http(s), such as "#" or "mailto:", still match here and are
    /// dropped in Add.
    /// </summary>
    private static readonly Regex HtmlUrlAttributePattern = new(
        @"(?:href|src|action|formaction|background|poster)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'<>`=]+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    private static readonly Regex CssUrlPattern = new(
        @"url\(\s*(?:&quot;|&#39;|[""'])?\s*(https?://[^""'()\s]+?)\s*(?:&quot;|&#39;|[""'])?\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    private static readonly Regex BareUrlPattern = new(
        @"https?://[^\s""'<>\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}\p{IsCJKSymbolsandPunctuation}\p{IsHalfwidthandFullwidthForms}]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    // HTML版と平文版の両方から「http://またはhttps://で始まる生の文字列」だけを拾う。ホスト解析とドメイン分解は、 生のURL文字列からさらに別段で行う（ExtractDomains） このメソッドでは扱わない。maxUrls 件を超えて重複除去後も見つかった場合は Truncated = true で打ち切る。
    private const string TrailingPunctuation = ".,;:!?";

    /// <summary>
    /// 各入力について、MailParsingLimits の時間上限付きの正規表現マッチングがタイムアウトした場合は、残りの入力を処理せず直ちに RegexTimedOut = true 付きの結果を返す。取得済みのURLは Urls に残す。
    /// </summary>
    public static ExtractionResult Extract(string? htmlBody, string? plainTextBody, int maxUrls)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var truncated = false;
        var timedOut = false;

        // A false return means a timeout or truncation, and the later passes are skipped.
        if (!ProcessInput(HtmlUrlAttributePattern, htmlBody,
                m => NormalizeHtmlUrlValue(FirstSuccessfulGroup(m))))
        {
            return new ExtractionResult(found, truncated, timedOut);
        }

        if (!ProcessInput(CssUrlPattern, htmlBody,
                m => NormalizeHtmlUrlValue(m.Groups[1].Value)))
        {
            return new ExtractionResult(found, truncated, timedOut);
        }

        // Its return value is ignored because no pass follows.
        ProcessInput(BareUrlPattern, plainTextBody, m => TrimTrailingPunctuation(m.Value));

        return new ExtractionResult(found, truncated, timedOut);

        bool ProcessInput(Regex pattern, string? input, Func<Match, string> valueOf)
        {
            // Missing input counts as success so the next pass still runs.
            if (string.IsNullOrEmpty(input))
            {
                return true;
            }

            try
            {
                // Matches are pulled one at a time, so a timeout partway through keeps the URLs
                // already added.
                for (var match = pattern.Match(input); match.Success; match = match.NextMatch())
                {
                    var value = valueOf(match);
                    // For example, href="" or an attribute value that is only whitespace.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    if (!Add(value))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (RegexMatchTimeoutException)
            {
                timedOut = true;
                return false;
            }
        }

        bool Add(string value)
        {
            // Non-http(s) values return true so scanning continues past them.
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Duplicates are rejected before the limit check, so a repeated URL never sets
            // Truncated.
            if (!seen.Add(value))
            {
                return true;
            }

            // With maxUrls 0, the first new URL sets Truncated and stops extraction.
            if (found.Count < maxUrls)
            {
                found.Add(value);
                return true;
            }

            truncated = true;
            return false;
        }
    }

    /// <summary>
    /// Returns the value of whichever quoting form matched, or empty when no group succeeded.
    /// </summary>
    private static string FirstSuccessfulGroup(Match m)
    {
        for (var g = 1; g < m.Groups.Count; g++)
        {
            if (m.Groups[g].Success)
            {
                return m.Groups[g].Value;
            }
        }

        return string.Empty;
    }

    private static string NormalizeHtmlUrlValue(string value)
    {
        // Decoding comes first so "&amp;" becomes "&". For example, "?x=1&amp;y=2" becomes
        // "?x=1&y=2".
        var decoded = WebUtility.HtmlDecode(value);
        // 本文中の属性値等に紛れ込んだ生の改行・タブをURL文字列から除く（属性値の途中に改行が入っていてもURL全体が一つの文字列として扱われるようにする）。
        if (decoded.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
        {
            decoded = decoded.Replace("\r", "").Replace("\n", "").Replace("\t", "");
        }

        // Trimming comes after the control characters are removed.
        return decoded.Trim();
    }

    // 平文中のURLの直後に付いた文末記号（TrailingPunctuation）を末尾から除く。
    // 末尾の閉じ括弧 ) ] } は、URL内で対応する開き括弧より多いときに限って外す。
    private static string TrimTrailingPunctuation(string url)
    {
        var end = url.Length;
        while (end > 0)
        {
            var c = url[end - 1];
            if (TrailingPunctuation.Contains(c))
            {
                end--;
                continue;
            }

            char? opening =
                c is ')' ? '(' :
                c is ']' ? '[' :
                c is '}' ? '{' :
                null;
            if (opening is null ||
                Count(url, opening.Value, end) >= Count(url, c, end))
            {
                break;
            }

            end--;
        }

        return url[..end];

        // Counts only within the first length characters, the part not yet trimmed.
        static int Count(string s, char ch, int length)
        {
            var count = 0;
            for (var i = 0; i < length; i++)
            {
                if (s[i] == ch) count++;
            }

            return count;
        }
    }

    /// <summary>
    /// Salvages domains from each URL by host-parsing it. Order of first appearance is preserved, and duplicates are removed case-insensitively. It also returns the URL strings that could not be parsed with Uri.TryCreate as UnparseableUrls.
    /// </summary>
    public static (IReadOnlyList<string> Domains, IReadOnlyList<string> UnparseableUrls) ExtractDomains(IReadOnlyList<string> urls)
    {
        var domains = new List<string>();
        var unparseable = new List<string>();
        foreach (var url in urls)
        {
            // An absolute URI with an empty host is reported as unparseable along with strings
            // that fail to parse.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            {
                domains.Add(uri.Host.ToLowerInvariant());
            }
            else
            {
                // Unparseable strings keep their input order and are not deduplicated.
                unparseable.Add(url);
            }
        }

        return (domains.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), unparseable);
    }

    public sealed record ExtractionResult(
        IReadOnlyList<string> Urls,
        bool Truncated,
        bool RegexTimedOut);
}
