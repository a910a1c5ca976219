/*
 * Decides whether a keyword occurs at least once in text without a negation marker close to it.
 * ContainsNonNegated walks each case-insensitive occurrence, optionally skips those that are not
 * standalone ASCII words, and checks a short character window around each; FindNonNegatedMatches
 * applies that test per keyword and keeps the keywords that pass.
 */
namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 「LINEしないでください」のような否定表現を、誘導要求と誤検知しないよう
/// 判定する近接ヒューリスティック。
/// </summary>
internal static class NegationHeuristic
{
    /// <summary>
    /// The window spans 5 characters before and 15 after the keyword, clamped to the text; e.g.
    /// "LINE" at index 3 in a 30-character body gives start 0 and end 3+4+15=22.
    /// </summary>
    private const int WindowBefore = 5;
    private const int WindowAfter = 15;

    private static readonly string[] NegationMarkers =
    {
        "ないでください", "ていません", "しません", "不要です", "禁止", "お断り"
    };

    public static bool ContainsNonNegated(
        string body,
        string keyword,
        IReadOnlyCollection<string>? standaloneAsciiKeywords = null)
    {
        // The standalone list is compared to the keyword exactly as written (case-sensitive),
        // while the text search itself ignores case.
        var standaloneOnly = standaloneAsciiKeywords?.Contains(keyword, StringComparer.Ordinal) == true;
        var searchFrom = 0;
        while (true)
        {
            var index = body.IndexOf(keyword, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }

            if (standaloneOnly && !Text.StandaloneAsciiWord.IsStandalone(body, index, keyword.Length))
            {
                searchFrom = index + keyword.Length;
                continue;
            }

            var start = Math.Max(0, index - WindowBefore);
            var end = Math.Min(body.Length, index + keyword.Length + WindowAfter);
            var window = body.Substring(start, end - start);

            // Markers are matched ordinally anywhere in the window, so a marker belonging to a
            // neighboring phrase still negates this occurrence.
            var negated = NegationMarkers.Any(m => window.Contains(m, StringComparison.Ordinal));
            if (!negated)
            {
                return true;
            }

            // Moves past this occurrence; the method returns true at the first occurrence that is
            // not negated, and false only when every occurrence was negated or skipped.
            searchFrom = index + keyword.Length;
        }
    }

    /// <summary>本文に現れたキーワードのうち、非否定として出現したものだけを返す。</summary>
    public static IReadOnlyList<string> FindNonNegatedMatches(
        string body,
        IReadOnlyList<string> keywords,
        IReadOnlyCollection<string>? standaloneAsciiKeywords = null)
        => keywords.Where(k => ContainsNonNegated(body, k, standaloneAsciiKeywords)).ToList();
}
