/*
 * Extracts the receiving host and the timestamp from one Received header value. Parse splits the
 * text at its last semicolon: the part before goes through StripComments and ExtractByHost, which
 * needs exactly one by clause and normalizes its host, and the part after is comment-stripped,
 * whitespace-collapsed and checked by ParseDate against a strict pattern, the injected parser and
 * the written offset. Regex timeouts and format, argument or overflow errors become a
 * DateUnparseable result instead of escaping. NormalizeHostName is public and shared with
 * TrustedReceivingHosts, so both sides compare names in the same form.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// Received ヘッダーを安全に解析する純粋な処理。
/// </summary>
public static class ReceivedHeaderParser
{
    /// <summary>
    /// Received ヘッダー全体として扱う入力の最大長。
    /// </summary>
    public const int MaxHeaderLength = 4096;

    /// <summary>
    /// Each keyword consumes the token after it as its value, so a value that happens to equal a
    /// keyword is not read as a new clause.
    /// </summary>
    private static readonly string[] ClauseKeywords = ["from", "by", "via", "with", "id", "for"];

    /// <summary>
    /// セミコロン以降の日時部分の形式。タイムゾーンは数値オフセットのみ受け付ける。
    /// </summary>
    private static readonly Regex DateTimePattern = new(
        @"^(?:[A-Za-z]{3}\s*,\s*)?\d{1,2}\s+[A-Za-z]{3}\s+\d{4}\s+\d{1,2}:\d{2}(?::\d{2})?\s+(?<offset>[+-]\d{4})$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// 正規化済み(小文字・末尾ドットなし)ホスト名の形式検証に使う。
    /// </summary>
    private static readonly Regex HostNamePattern = new(
        @"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static ReceivedHeaderInfo Parse(string? header, IReceivedDateParser dateParser)
    {
        ArgumentNullException.ThrowIfNull(dateParser);

        if (string.IsNullOrWhiteSpace(header))
        {
            return new ReceivedHeaderInfo(ReceivedHeaderParseStatus.ByHostUnavailable, null, null, null);
        }

        // The length limit is applied before any regex or splitting runs.
        if (header.Length > MaxHeaderLength)
        {
            return new ReceivedHeaderInfo(ReceivedHeaderParseStatus.TooLong, null, null, null);
        }

        try
        {
            // Using the last semicolon keeps any earlier semicolons with the clause text.
            var semicolon = header.LastIndexOf(';');
            var byHost = ExtractByHost(semicolon >= 0 ? header[..semicolon] : header);
            if (byHost is null)
            {
                return new ReceivedHeaderInfo(ReceivedHeaderParseStatus.ByHostUnavailable, null, null, null);
            }

            if (semicolon < 0)
            {
                return new ReceivedHeaderInfo(ReceivedHeaderParseStatus.DateMissing, byHost, null, null);
            }

            var dateText = CollapseWhitespace(StripComments(header[(semicolon + 1)..]));
            var date = ParseDate(dateText, dateParser);
            return date is null
                ? new ReceivedHeaderInfo(ReceivedHeaderParseStatus.DateUnparseable, byHost, dateText, null)
                : new ReceivedHeaderInfo(ReceivedHeaderParseStatus.Parsed, byHost, dateText, date);
        }
        catch (Exception ex) when (ex is RegexMatchTimeoutException or FormatException or ArgumentException or OverflowException)
        {
            // The host is not returned here even if it had already been extracted.
            return new ReceivedHeaderInfo(ReceivedHeaderParseStatus.DateUnparseable, null, null, null);
        }
    }

    /// <summary>
    /// ホスト名を小文字化・末尾ドット除去して正規化する。形式が不正な場合は null。
    /// </summary>
    public static string? NormalizeHostName(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        var normalized = host.Trim().TrimEnd('.').ToLowerInvariant();
        // 253 bounds the whole name, while the pattern below limits each dot-separated label to 63
        // characters with no leading or trailing hyphen; for example " Host.Example. " becomes
        // "host.example".
        if (normalized.Length is 0 or > 253)
        {
            return null;
        }

        return HostNamePattern.IsMatch(normalized) ? normalized : null;
    }

    /// <summary>
    /// "by" 句がちょうど1つある場合に限り、そのホスト名を返す。
    /// </summary>
    private static string? ExtractByHost(string clauses)
    {
        var tokens = StripComments(clauses).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string? byToken = null;
        var byCount = 0;

        for (var i = 0; i < tokens.Length; i++)
        {
            var keyword = ClauseKeywords.FirstOrDefault(k => string.Equals(k, tokens[i], StringComparison.OrdinalIgnoreCase));
            // A keyword that is the last token has no value and is ignored. Example: "from a by b
            // with c" lets from consume a, by record b and with consume c, giving b.
            if (keyword is not null && i + 1 < tokens.Length)
            {
                if (keyword == "by")
                {
                    byCount++;
                    byToken = tokens[i + 1];
                }

                i++;
            }
        }

        // Zero or several by clauses give null rather than picking one, and the chosen token must
        // still pass NormalizeHostName.
        return byCount == 1 ? NormalizeHostName(byToken) : null;
    }

    /// <summary>
    /// 日時文字列を解析し、解析結果のオフセットが文字列中のオフセットと一致する場合だけ返す。
    /// </summary>
    private static DateTimeOffset? ParseDate(string dateText, IReceivedDateParser dateParser)
    {
        // The anchored pattern demands a numeric offset, so text with a zone name such as GMT
        // fails here before the injected parser is called.
        var match = DateTimePattern.Match(dateText);
        if (!match.Success)
        {
            return null;
        }

        if (!dateParser.TryParse(dateText, out var parsed))
        {
            return null;
        }

        var offsetText = match.Groups["offset"].Value;
        // Example: "+0930" gives 9*60+30 = 570 minutes and "-0500" gives -300; the regex already
        // guarantees a sign and four digits.
        var offsetMinutes =
            int.Parse(offsetText.Substring(1, 2), NumberStyles.Integer, null) * 60 +
            int.Parse(offsetText.Substring(3, 2), NumberStyles.Integer, null);
        var expectedOffset = TimeSpan.FromMinutes(offsetText[0] == '-' ? -offsetMinutes : offsetMinutes);

        // Rejects a result whose offset differs from the written one, even when it denotes the
        // same instant.
        return parsed.Offset == expectedOffset ? parsed : null;
    }

    /// <summary>
    /// 括弧で囲まれたコメント(入れ子・エスケープ対応)を取り除き、空白1つに置き換える。
    /// </summary>
    private static string StripComments(string text)
    {
        var builder = new StringBuilder(text.Length);
        var depth = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // Inside a comment a backslash skips the next character, so an escaped parenthesis
            // neither opens nor closes a level.
            if (depth > 0 && ch == '\\')
            {
                i++;
            }
            else if (ch == '(')
            {
                // A ')' with no open comment is kept as ordinary text, and an unclosed '(' drops
                // everything after it.
                depth++;
            }
            else if (ch == ')' && depth > 0)
            {
                depth--;
                if (depth == 0)
                {
                    // The whole comment, nested levels included, becomes one space, so "a(x)b"
                    // splits into two tokens.
                    builder.Append(' ');
                }
            }
            else if (depth == 0)
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Leaves only single spaces between tokens, which the anchored DateTimePattern relies on.
    /// </summary>
    private static string CollapseWhitespace(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
