/*
 * Shared domain helpers for extracting a domain from an address, normalizing it, matching it
 * exactly or as a subdomain, taking its last label, detecting Punycode labels, and computing a
 * bounded Levenshtein distance. Most helpers pass input through NormalizeDomain, which trims,
 * lowercases and drops trailing dots, and they treat null or blank input as empty.
 * MatchesOrIsSubdomainOf trims and lowercases but does not drop trailing dots, and it needs
 * non-null arguments.
 */
namespace MailAnalyzer.Core.Text;

/// <summary>
/// ドメイン比較/正規化と、類似ドメイン検出に共通で使うLevenshtein距離などのユーティリティ。
/// </summary>
public static class DomainUtility
{
    private const int MaxLengthForEditDistance = 255;

    public static string? ExtractDomainFromAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var atIndex = address.LastIndexOf('@');
        if (atIndex < 0 || atIndex == address.Length - 1)
        {
            return null;
        }

        return address[(atIndex + 1)..].Trim().ToLowerInvariant();
    }

    public static bool MatchesOrIsSubdomainOf(string domain, string trustedDomain)
    {
        var normalizedDomain = domain.Trim().ToLowerInvariant();
        var normalizedTrusted = trustedDomain.Trim().ToLowerInvariant();
        // The dot prefix keeps label boundaries: "mail.example.com" matches "example.com", but
        // "badexample.com" does not.
        return string.Equals(normalizedDomain, normalizedTrusted, StringComparison.Ordinal)
               || normalizedDomain.EndsWith("." + normalizedTrusted, StringComparison.Ordinal);
    }

    /// <summary>
    /// ドメインを比較用に正規化する(小文字化・前後空白除去・末尾の.除去)。
    /// </summary>
    public static string NormalizeDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return string.Empty;
        }
        return domain.Trim().ToLowerInvariant().TrimEnd('.');
    }

    /// <summary>
    /// Levenshtein編集距離を計算する。入力が異常に長い場合は計算量対策として先頭255文字に制限する。
    /// </summary>
    public static int ComputeEditDistance(string? a, string? b)
    {
        // Null becomes empty, so the distance to null equals the other string's length. Truncation
        // caps the matrix at 256 by 256 cells.
        var left = TruncateForSafety(a);
        var right = TruncateForSafety(b);

        var rows = left.Length + 1;
        var cols = right.Length + 1;
        var dp = new int[rows, cols];

        for (var i = 0; i < rows; i++)
        {
            dp[i, 0] = i;
        }

        for (var j = 0; j < cols; j++)
        {
            dp[0, j] = j;
        }

        for (var i = 1; i < rows; i++)
        {
            for (var j = 1; j < cols; j++)
            {
                // Each cell is the minimum of deletion, insertion and substitution, where
                // substitution costs 0 on an exact ordinal char match; for example "kitten" and
                // "sitting" give 3.
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                dp[i, j] = Math.Min(
                    Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                    dp[i - 1, j - 1] + cost);
            }
        }

        return dp[left.Length, right.Length];
    }

    private static string TruncateForSafety(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        return s.Length <= MaxLengthForEditDistance ? s : s[..MaxLengthForEditDistance];
    }

    /// <summary>
    /// ドメインから最終ラベル(TLDらしき末尾トークン)を返す。
    /// </summary>
    public static string? GetTldCandidate(string? domain)
    {
        var normalized = NormalizeDomain(domain);
        if (normalized.Length == 0)
        {
            return null;
        }

        // For "Example.co.jp." the normalized form is "example.co.jp" and the result is "jp". A
        // name without a dot returns null.
        var lastDot = normalized.LastIndexOf('.');
        return lastDot < 0 || lastDot == normalized.Length - 1
            ? null
            : normalized[(lastDot + 1)..];
    }

    /// <summary>
    /// 2つのドメインが一致している(同一、または一方が他方のサブドメイン)か。
    /// </summary>
    public static bool? AreDomainsAligned(string? domainA, string? domainB)
    {
        var a = NormalizeDomain(domainA);
        var b = NormalizeDomain(domainB);
        if (a.Length == 0 || b.Length == 0)
        {
            return null;
        }

        if (string.Equals(a, b, StringComparison.Ordinal))
        {
            return true;
        }

        // Alignment is symmetric because either side may be the subdomain. Null means at least one
        // side was blank, which is distinct from false.
        return MatchesOrIsSubdomainOf(a, b) || MatchesOrIsSubdomainOf(b, a);
    }

    /// <summary>
    /// ドメインがPunycode("xn--"で始まるラベルを1つでも含む)表記かどうか。
    /// </summary>
    public static bool ContainsPunycodeLabel(string? domain)
    {
        var normalized = NormalizeDomain(domain);
        if (normalized.Length == 0)
        {
            return false;
        }

        // Labels are checked after lowercasing, so an uppercase "XN--" prefix also counts.
        return normalized
            .Split('.')
            .Any(label => label.StartsWith("xn--", StringComparison.Ordinal));
    }
}
