/*
 * Helpers shared by organization-impersonation rules. NamesMatch checks whether the normalized
 * registered name occurs inside the normalized observed name, and BuildDomainSimilarityNote builds
 * a suffix describing how a sender domain relates to the closest official domain: edit distance,
 * Punycode labels and TLD difference. The note is an empty string when there is nothing to report,
 * otherwise it begins with its own separator so it can be appended directly to other text.
 */
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 組織なりすまし系ルールの支援クラス。
/// 組織名/自社名の照合とドメイン類似度の補足文言を組み立てる。
/// </summary>
internal static class IdentityRuleSupport
{
    /// <summary>
    /// Inclusive limit: an official domain at edit distance 2 is reported as similar, one at
    /// distance 3 is not.
    /// </summary>
    private const int CloseDomainMaxDistance = 2;
    public static bool NamesMatch(string observed, string registered)
    {
        var registeredKey = NameNormalizer.ToComparisonKey(registered);
        // Contains with an empty key is true for any string, so an empty registered key is treated
        // as no match rather than matching every name.
        if (registeredKey.Length == 0)
        {
            return false;
        }

        // Substring test, not equality: a registered key "abc" matches an observed key "abcgroup",
        // but a registered "abcgroup" does not match an observed "abc".
        return NameNormalizer.ToComparisonKey(observed).Contains(registeredKey, StringComparison.Ordinal);
    }

    public static string BuildDomainSimilarityNote(string? fromDomain, IReadOnlyList<string> officialDomains)
    {
        if (fromDomain is null || officialDomains.Count == 0)
        {
            return string.Empty;
        }

        // 最も近い正式ドメインとの編集距離
        string? closestOfficial = null;
        var minDistance = int.MaxValue;
        // fromDomain is compared as passed while each official entry is normalized here, so the
        // caller must pass an already normalized sender domain for distances to be meaningful.
        foreach (var official in officialDomains)
        {
            var normalizedOfficial = DomainUtility.NormalizeDomain(official);
            if (normalizedOfficial.Length == 0)
            {
                continue;
            }

            // Strict less-than keeps the first official domain in list order when two tie on
            // distance.
            var distance = DomainUtility.ComputeEditDistance(fromDomain, normalizedOfficial);
            if (distance < minDistance)
            {
                minDistance = distance;
                closestOfficial = normalizedOfficial;
            }
        }

        var notes = new List<string>();
        if (closestOfficial is not null && minDistance <= CloseDomainMaxDistance)
        {
            notes.Add($"正式ドメイン({closestOfficial})と編集距離{minDistance}の類似ドメイン");
        }

        if (DomainUtility.ContainsPunycodeLabel(fromDomain))
        {
            notes.Add("Punycode(xn--)を含むドメイン");
        }

        // The TLD check uses the closest official domain even when its distance is above the
        // similarity limit, so a TLD note can appear without a similarity note.
        if (closestOfficial is not null)
        {
            var fromTld = DomainUtility.GetTldCandidate(fromDomain);
            var officialTld = DomainUtility.GetTldCandidate(closestOfficial);
            if (fromTld is not null && officialTld is not null
                && !string.Equals(fromTld, officialTld, StringComparison.Ordinal))
            {
                notes.Add($"正式ドメインとTLDが異なる({fromTld} vs {officialTld})");
            }
        }

        // Notes are joined in a fixed order: similarity, Punycode, TLD; e.g. two notes give " /
        // 補足: note1、note2".
        return notes.Count == 0
            ? string.Empty
            : " / 補足: " + string.Join("、", notes);
    }
}
