/*
 * Builds comparison keys for person and company names so that differences in width, spacing,
 * honorifics and corporate forms do not prevent a match. ToComparisonKey produces a space-free
 * uppercase key with honorifics, titles and one corporate prefix or suffix removed.
 * BuildSearchableKey produces a space-free uppercase form of the searched text that keeps them,
 * and ContainsName looks for the first inside the second. Both paths strip bidi and zero-width
 * characters first and then apply NFKC.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// 人名・企業名照合用のNFKC正規化。
///
/// 名義の一致判定で、全角/半角・空白/敬称の差だけで不一致になるのを防ぐ照合キーを作る。
/// </summary>
public static class NameNormalizer
{
    private static readonly string[] Honorifics = ["様", "さん", "殿", "御中", "さま"];
    private static readonly HashSet<string> Titles = new(StringComparer.Ordinal)
    {
        "代表取締役社長", "代表取締役", "取締役社長", "取締役", "社長", "会長", "専務", "常務",
        "部長", "次長", "課長", "係長", "主任"
    };

    private static readonly string[] CorporateSuffixes =
    [
        "株式会社", "有限会社", "合同会社", "合資会社", "（株）", "(株)"
    ];

    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled, MailParsingLimits.RegexTimeout);

    /// <summary>
    /// 名前を照合用に正規化する(NFKC・不可視文字除去・空白正規化・敬称と法人格の除去・大文字化)。
    /// 法人格/敬称の除去は照合キーにだけ行い、表示用文字列には適用しない。
    /// </summary>
    public static string ToComparisonKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var cleaned = BidiTextAnalyzer.StripFormattingAndInvisible(name);
        if (cleaned.Length == 0)
        {
            return string.Empty;
        }

        string normalized;
        try
        {
            // NFKC folds full-width letters and the ideographic space to their ordinary forms. If
            // normalization throws ArgumentException on invalid text, the un-normalized text is
            // used instead.
            normalized = cleaned.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            normalized = cleaned;
        }

        string collapsed;
        try
        {
            collapsed = WhitespaceRun.Replace(normalized, " ").Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            collapsed = normalized.Trim();
        }

        if (collapsed.Length == 0)
        {
            return string.Empty;
        }

        // 表記の揺れ(敬称位置・役職)を落として人名本体を抽出する。
        var body = string.Concat(collapsed
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => !IsHonorificToken(token) && !Titles.Contains(token)));

        foreach (var suffix in Honorifics)
        {
            if (body.Length > suffix.Length && body.EndsWith(suffix, StringComparison.Ordinal))
            {
                body = body[..^suffix.Length];
                break;
            }
        }

        // At most one corporate form is removed from the end, and then at most one from the start.
        // For example, "株式会社テスト 御中" loses "御中" as a token and "株式会社" as a prefix, giving "テスト".
        foreach (var suffix in CorporateSuffixes)
        {
            if (body.Length > suffix.Length && body.EndsWith(suffix, StringComparison.Ordinal))
            {
                body = body[..^suffix.Length];
                break;
            }
        }

        foreach (var suffix in CorporateSuffixes)
        {
            if (body.Length > suffix.Length && body.StartsWith(suffix, StringComparison.Ordinal))
            {
                body = body[suffix.Length..];
                break;
            }
        }

        return body.ToUpperInvariant();
    }

    private static bool IsHonorificToken(string token)
        => Array.Exists(Honorifics, honorific => string.Equals(honorific, token, StringComparison.Ordinal));

    /// <summary>本文中に指定名(敬称・空白差を許容して)が含まれるか。</summary>
    public static bool ContainsName(string? haystack, string? name)
    {
        var key = ToComparisonKey(name);
        if (key.Length == 0)
        {
            // 名前から意味のある正規化結果を得られない場合は照合不能として拒否する。
            return false;
        }

        if (string.IsNullOrEmpty(haystack))
        {
            return false;
        }

        // The key has no spaces and no honorific or corporate form. The searched text has all
        // whitespace removed but keeps those forms, so "テスト" is found in "株式会社 テスト 御中".
        return BuildSearchableKey(haystack).Contains(key, StringComparison.Ordinal);
    }

    /// <summary>
    /// 照合/検索対象テキストから双方向制御・不可視文字を除去してNFKC正規化し、空白を全除去し大文字化する
    /// (<see cref="ToComparisonKey"/> と違い、法人格/敬称の除去は行わない)。
    /// </summary>
    public static string BuildSearchableKey(string? text)
    {
        var cleaned = BidiTextAnalyzer.StripFormattingAndInvisible(text);
        string normalized;
        try
        {
            normalized = cleaned.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            normalized = cleaned;
        }

        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (!char.IsWhiteSpace(ch))
            {
                sb.Append(ch);
            }
        }
        return sb.ToString().ToUpperInvariant();
    }
}
