/*
 * Decides whether an ASCII word counts as a standalone token, meaning no ASCII letter touches it
 * on either side. IsStandalone checks a match position the caller already knows.
 * ContainsSpacedStandalone builds a regex that allows whitespace between the word's letters and
 * enforces the same boundary with lookarounds.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// 英字ワード（SMS/SSL/SPFなど）を、より長い英字ワードの部分一致でなく スタンドアロンのトークンとしてだけ判定するための境界判定ヘルパー。 大文字小文字の正規化は呼び出し側の責任。
/// </summary>
internal static class StandaloneAsciiWord
{
    public static bool IsStandalone(string text, int index, int length)
    {
        // 直前が英字なら "XSSL" 内の "SSL" のような部分一致。
        if (index > 0 && IsAsciiLetter(text[index - 1]))
        {
            return false;
        }

        // 直後が英字なら "SPFBLOCK" / "SMSSSLX" のような部分一致。
        var endExclusive = index + length;
        if (endExclusive < text.Length && IsAsciiLetter(text[endExclusive]))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// 大文字に正規化済みのテキスト中に、指定した単語が1文字ずつの間に任意の空白類 （半角/全角空白、タブ、改行など）を挟んで並んで現れ、 かつ前後が ASCII 英字でないこと（スタンドアロン境界） を満たす箇所があるかを返す。既存の IsStandalone による境界判定は壊さない。
    /// </summary>
    public static bool ContainsSpacedStandalone(string normalizedUpper, string word)
    {
        if (string.IsNullOrEmpty(normalizedUpper) || string.IsNullOrEmpty(word))
        {
            return false;
        }

        // The lookarounds reject only A-Z, so the input must already be uppercase. For word "SMS"
        // the pattern is (?<![A-Z])S\s*M\s*S(?![A-Z]), which matches "S M S" but not "XS M S".
        var builder = new StringBuilder("(?<![A-Z])");
        for (var i = 0; i < word.Length; i++)
        {
            if (i > 0)
            {
                builder.Append(@"\s*");
            }

            // Escaping makes characters such as "." or "+" in the word match literally.
            builder.Append(Regex.Escape(word[i].ToString()));
        }
        builder.Append("(?![A-Z])");

        try
        {
            // Matching stays case-sensitive because IgnoreCase is not set. A match that runs past
            // 200 ms reports false instead of throwing.
            return Regex.IsMatch(normalizedUpper, builder.ToString(), RegexOptions.CultureInvariant, RegexTimeout);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static bool IsAsciiLetter(char c)
        => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(200);
}
