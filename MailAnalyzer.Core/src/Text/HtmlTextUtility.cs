/*
 * Converts HTML to plain text. It first blanks comments and style or script blocks, then replaces
 * each remaining tag with a space and decodes entities. A regex timeout yields an empty string.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Text;

public static class HtmlTextUtility
{
    private static readonly Regex TagPattern = new("<[^>]+>", RegexOptions.Compiled, MailParsingLimits.RegexTimeout);
    /// <summary>
    /// Unterminated comments and blocks run to the end of the input via \z. The lookahead stops
    /// names like "&lt;scripts" from matching, and the backreference finds the closing tag
    /// regardless of case.
    /// </summary>
    private static readonly Regex HiddenBlockPattern = new(
        @"<!--.*?(?:-->|\z)|<(?<name>style|script)(?=[\s>/]).*?(?:</\k<name>\s*>|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline,
        MailParsingLimits.RegexTimeout);

    public static string StripTags(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        try
        {
            var visible = HiddenBlockPattern.Replace(html, " ");
            // Decoding after tag removal keeps "&lt;b&gt;" as literal text instead of stripping it
            // as a tag.
            return WebUtility.HtmlDecode(TagPattern.Replace(visible, " "));
        }
        catch (RegexMatchTimeoutException)
        {
            return string.Empty;
        }
    }
}
