/*
 * Holds a MAJOR.MINOR terms version, parses only its strict text form, formats it back, and
 * compares major parts.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Terms;

/// <summary>利用条件の版数。規約バージョンは <c>MAJOR.MINOR</c> の2要素とする。</summary>
public readonly record struct TermsVersion(int Major, int Minor)
{
    /// <summary>MAJOR/MINOR 1要素の最大値。</summary>
    public const int MaxPart = 9999;

    /// <summary>
    /// Each part is "0" or one to four digits without a leading zero, so the largest is 9999. The
    /// \A and \z anchors also reject a trailing newline, which $ would allow.
    /// </summary>
    private static readonly Regex Pattern = new(@"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\z", RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>wire 形式(先頭"0"・前後空白・4桁超を拒む)のみ受理する。</summary>
    public static bool TryParse(string? text, out TermsVersion version)
    {
        version = default;
        // The length bounds come from the shortest form "0.0" (3 characters) and the longest
        // "9999.9999" (9).
        if (text is null || text.Length < 3 || text.Length > 9)
        {
            return false;
        }

        try
        {
            Match match = Pattern.Match(text);
            if (!match.Success)
            {
                return false;
            }

            // Both groups are plain digits of at most four characters, so parsing with
            // NumberStyles.None cannot overflow. For example, "1.0" gives (1, 0), while "01.0"
            // never reaches this point.
            version = new TermsVersion(
                int.Parse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture));
            return true;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>MAJOR が同じかどうか。</summary>
    public bool IsSameMajor(TermsVersion other)
    {
        return Major == other.Major;
    }

    /// <summary>"1.0" の形にする。</summary>
    public override string ToString()
    {
        // For parsed values this reverses TryParse, so (1, 0) formats as "1.0".
        return $"{Major}.{Minor}";
    }
}
