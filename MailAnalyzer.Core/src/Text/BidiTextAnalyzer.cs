/*
 * Detects and removes Unicode bidirectional formatting controls and a small set of zero-width
 * characters, and checks whether a display name claims a brand even when those characters hide it.
 * Detection and removal read the same two static arrays, so a character added to either list is
 * both flagged and stripped. ContainsBrandClaim tries three forms in order: the raw text, the text
 * with controls removed, and a rough visual-order candidate from TryGenerateVisualOrderCandidate,
 * which itself relies on StripFormattingAndInvisible. Null and empty input is treated as
 * containing nothing.
 */
using System.Text;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// Unicode双方向制御文字・書式制御文字(invisible controls)の検査/除去ユーティリティ。
/// 差出人表示名・本文のフィッシング判定に用いる。
/// </summary>
public static class BidiTextAnalyzer
{
    // Unicode BiDi Algorithm制御文字 (UAX #9)。
    private const char LRE = '\u202A'; // LEFT-TO-RIGHT EMBEDDING
    private const char RLE = '\u202B'; // RIGHT-TO-LEFT EMBEDDING
    private const char PDF = '\u202C'; // POP DIRECTIONAL FORMATTING
    private const char LRO = '\u202D'; // LEFT-TO-RIGHT OVERRIDE
    private const char RLO = '\u202E'; // RIGHT-TO-LEFT OVERRIDE
    private const char LRI = '\u2066'; // LEFT-TO-RIGHT ISOLATE
    private const char RLI = '\u2067'; // RIGHT-TO-LEFT ISOLATE
    private const char FSI = '\u2068'; // FIRST STRONG ISOLATE
    private const char PDI = '\u2069'; // POP DIRECTIONAL ISOLATE

    // 主なinvisible controls(書式制御・不可視文字)。
    private const char ZeroWidthSpace = '\u200B';
    private const char ZeroWidthNonJoiner = '\u200C';
    private const char ZeroWidthJoiner = '\u200D';
    private const char WordJoiner = '\u2060';
    private const char ZeroWidthNoBreakSpace = '\uFEFF';

    /// <summary>
    /// Used with IndexOfAny for detection and with Array.IndexOf for removal; only these nine bidi
    /// controls are covered, and other format characters pass through.
    /// </summary>
    private static readonly char[] DirectionFormattingControls =
    [
        LRE, RLE, PDF, LRO, RLO, LRI, RLI, FSI, PDI
    ];

    private static readonly char[] InvisibleControls =
    [
        ZeroWidthSpace,
        ZeroWidthNonJoiner,
        ZeroWidthJoiner,
        WordJoiner,
        ZeroWidthNoBreakSpace
    ];

    /// <summary>文字列に双方向書式制御文字が含まれるか。</summary>
    public static bool ContainsDirectionFormatting(string? text)
        => !string.IsNullOrEmpty(text) && text.IndexOfAny(DirectionFormattingControls) >= 0;

    /// <summary>文字列に不可視(書式制御)文字が含まれるか。</summary>
    public static bool ContainsInvisibleFormatting(string? text)
        => !string.IsNullOrEmpty(text) && text.IndexOfAny(InvisibleControls) >= 0;

    /// <summary>双方向書式制御または不可視文字のいずれかを含むか。</summary>
    public static bool ContainsSuspiciousFormatting(string? text)
        => ContainsDirectionFormatting(text) || ContainsInvisibleFormatting(text);

    /// <summary>双方向書式制御と不可視文字を除去した文字列を返す。</summary>
    public static string StripFormattingAndInvisible(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (Array.IndexOf(DirectionFormattingControls, ch) >= 0)
            {
                continue;
            }
            if (Array.IndexOf(InvisibleControls, ch) >= 0)
            {
                continue;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// RLO(U+202E)からPDF(U+202C)まで(PDFがなければ末尾まで)を逆順に並べ替えた簡易的な視認順候補を返す。
    /// UAX #9の厳密な挙動は再現しない。
    /// 表示名クレームに偽装者が含まれるかを確認するため、ブランド名判定を表示名実体および
    /// この視認順候補の双方に対して行う目的で使用する。
    /// </summary>
    public static string? TryGenerateVisualOrderCandidate(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var rloIndex = text.IndexOf(RLO);
        if (rloIndex < 0)
        {
            return null;
        }

        // Worked example: for "ab" + RLO + "xyz" + PDF + "c", rloIndex is 2, the span text[3..6]
        // is "xyz" and reverses to "zyx", and the result is "abzyxc". Without a PDF the span runs
        // to the end and the suffix is empty. Only the first RLO is handled, and the PDF is
        // searched for only after it.
        var start = rloIndex + 1;
        var pdfIndex = text.IndexOf(PDF, start);
        var endExclusive = pdfIndex >= 0 ? pdfIndex : text.Length;

        var prefix = text[..rloIndex];
        var reversed = new string(text[start..endExclusive].Reverse().ToArray());
        var suffix = pdfIndex >= 0 ? text[(pdfIndex + 1)..] : string.Empty;

        // 視認順候補も正規化するため、除去済み文字列を2回に分けて適用する。
        return StripFormattingAndInvisible(prefix + StripFormattingAndInvisible(reversed) + suffix);
    }

    /// <summary>
    /// 表示名・本文等に指定ブランド名(送信元ドメインに含まれる組織名など)が含まれているか。
    /// 双方向書式制御文字などで分断されているケースに備え、除去済み文字列・視認順候補の
    /// いずれかで判定する。
    /// </summary>
    /// <param name="displayName">判定対象(通常は表示名クレーム値)。</param>
    /// <param name="brandName">判定するブランド名(送信元ドメインから組み立てた単語等)。</param>
    public static bool ContainsBrandClaim(string? displayName, string brandName)
    {
        if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(brandName))
        {
            return false;
        }

        // The cheapest check runs first: a plain ordinal case-insensitive substring match on the
        // unmodified text. None of the three checks applies width or NFKC folding.
        if (displayName.Contains(brandName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var stripped = StripFormattingAndInvisible(displayName);
        if (stripped.Length > 0 && stripped.Contains(brandName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Catches a brand written backwards after an RLO so that it renders forwards. The
        // candidate is null when the text has no RLO.
        var visual = TryGenerateVisualOrderCandidate(displayName);
        if (!string.IsNullOrEmpty(visual) && visual.Contains(brandName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
