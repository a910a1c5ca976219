using System.Net;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Campaigns;

/// <summary>
/// メールから実際に観測された送信元 IP を、送信インフラの同一性比較に使ってよいかを判定する
/// 共通基盤。
///
/// 関連性判定と提案生成の双方が、同一の観測事実を共有するための唯一の場所であり、
/// 判定基準は両者で必ず一致させなければならない。追加・変更は必ずこの型だけで行うこと。
/// </summary>
public static class ObservedSourceIpComparability
{
    /// <summary><c>by</c> の位置を探すための単語境界付きパターン。</summary>
    private static readonly Regex ByToken = new(
        @"(?<=^|\s)by(?=\s)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        MailParsingLimits.RegexTimeout);

    /// <summary>
    /// <paramref name="ipAddress"/> が比較に使える送信元 IP かを判定する。
    ///
    /// <see cref="IsGloballyMeaningful"/> と <see cref="AppearsOnFromSide"/> の両方を満たす場合のみ
    /// <c>true</c> を返す。原文にたまたま IP らしい文字列があっても、送信元側に現れなければ
    /// <c>false</c> になる。
    /// </summary>
    public static bool IsComparable(string ipAddress, string? sourceHeaderExcerpt)
        => IsGloballyMeaningful(ipAddress) && AppearsOnFromSide(ipAddress, sourceHeaderExcerpt);

    /// <summary>
    /// IP がグローバルに意味のある値か。
    ///
    /// IPv4 は loopback(127.0.0.0/8)・0.0.0.0/8・プライベート(10.0.0.0/8,
    /// 172.16.0.0/12, 192.168.0.0/16)・共有アドレス空間(100.64.0.0/10, CGN)・link-local
    /// (169.254.0.0/16)を除外し、マルチキャスト以上(224.0.0.0 以上)を除外する。IPv6 は
    /// loopback(::1)・未指定(::)・link-local(fe80::/10)・site-local(fec0::/10)・
    /// unique local(fc00::/7)・マルチキャスト(ff00::/8)を除外する。それ以外はグローバルな
    /// アドレスとして扱う。
    /// </summary>
    public static bool IsGloballyMeaningful(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress.Trim(), out var parsed))
        {
            return false;
        }

        if (parsed.IsIPv4MappedToIPv6)
        {
            parsed = parsed.MapToIPv4();
        }

        if (IPAddress.IsLoopback(parsed))
        {
            return false;
        }

        var bytes = parsed.GetAddressBytes();

        if (bytes.Length == 4)
        {
            // 共有アドレス空間(100.64.0.0/10)と link-local(169.254.0.0/16)を含め、
            // IPv4 は数値レンジで個別に判定する。
            return !(bytes[0] == 0 ||
                     bytes[0] == 10 ||
                     (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) ||
                     (bytes[0] == 169 && bytes[1] == 254) ||
                     (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                     (bytes[0] == 192 && bytes[1] == 168) ||
                     bytes[0] >= 224);
        }

        // Any address that is neither 4 nor 16 bytes long is not comparable.
        if (bytes.Length != 16)
        {
            return false;
        }

        // IPv6None is the unspecified address ::.
        return !parsed.Equals(IPAddress.IPv6None) &&
               !parsed.IsIPv6LinkLocal &&
               !parsed.IsIPv6SiteLocal &&
               (bytes[0] & 0xFE) != 0xFC &&
               !parsed.IsIPv6Multicast;
    }

    /// <summary>
    /// <paramref name="sourceHeaderExcerpt"/>(最初の <c>Received:</c> ヘッダの原文)を下に、
    /// <paramref name="ipAddress"/> が送信元側(from 句の内部)に現れるかを判定する。
    /// </summary>
    public static bool AppearsOnFromSide(string ipAddress, string? sourceHeaderExcerpt)
    {
        if (string.IsNullOrEmpty(sourceHeaderExcerpt))
        {
            return false;
        }

        // Only the first occurrence that stands alone is located: one with a hex digit, dot or
        // colon beside it (other than the colon of an "IPv6:" tag) is part of a longer address.
        // An address absent from the excerpt is never comparable.
        var address = ipAddress.Trim();
        var position = sourceHeaderExcerpt.IndexOf(address, StringComparison.OrdinalIgnoreCase);
        while (position >= 0
            && (IsAddressChar(sourceHeaderExcerpt, position + address.Length)
                || (IsAddressChar(sourceHeaderExcerpt, position - 1)
                    && !sourceHeaderExcerpt.Substring(0, position).EndsWith("IPv6:", StringComparison.OrdinalIgnoreCase))))
        {
            position = sourceHeaderExcerpt.IndexOf(address, position + 1, StringComparison.OrdinalIgnoreCase);
        }

        if (position < 0)
        {
            return false;
        }

        // 正規表現のタイムアウトは補足し、比較不能(false)としてフェイルセーフに退避する。
        try
        {
            var byMatch = ByToken.Match(sourceHeaderExcerpt);
            return !byMatch.Success || position < byMatch.Index;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static bool IsAddressChar(string text, int index)
        => index >= 0 && index < text.Length && (Uri.IsHexDigit(text[index]) || text[index] is '.' or ':');
}
