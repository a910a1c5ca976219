/*
 * Compares a candidate address with registered addresses after trimming surrounding whitespace,
 * using an ordinal case-insensitive comparison, and reports one of four outcomes.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Identity;

/// <summary>
/// メールアドレスの照合処理。単純大文字小文字無視の等価判定のみを行う。
/// 独自の正規化、ドメイン正規化、エイリアス補正は行わない。
/// </summary>
public static class EmailAddressMatcher
{
    /// <summary>
    /// 登録アドレス一覧と候補アドレスを単純大文字小文字無視の等価判定で照合する。
    /// 登録がなければ NotRegistered、候補が空なら Unknown を返す。
    /// </summary>
    public static MatchResult Match(string? candidateAddress, IReadOnlyList<string> knownAddresses)
    {
        // An empty list is checked first, so a null candidate with no registrations gives
        // NotRegistered rather than Unknown.
        if (knownAddresses.Count == 0)
        {
            return MatchResult.NotRegistered;
        }

        if (string.IsNullOrWhiteSpace(candidateAddress))
        {
            return MatchResult.Unknown;
        }

        var normalizedCandidate = candidateAddress.Trim();
        // Blank registered entries are skipped instead of counting as a mismatch.
        var hasEquals = knownAddresses.Any(addr =>
            !string.IsNullOrWhiteSpace(addr) &&
            string.Equals(addr.Trim(), normalizedCandidate, StringComparison.OrdinalIgnoreCase));
        return hasEquals ? MatchResult.Matched : MatchResult.Contradicted;
    }
}
