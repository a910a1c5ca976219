/*
 * Accepts only absolute https URLs on the allowed host that use the default port, carry no
 * credentials, query or fragment, and fit within the maximum length. The original text must also
 * be printable ASCII with no backslash or at-sign, and failing any one check rejects the URL.
 */
using MailAnalyzer.Core.Updates;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>更新通知から開いてよいURL。httpsの公式サイト配下だけに限る。</summary>
public static class UpdateLinkPolicy
{
    public static bool IsAllowed(Uri url) =>
        url is not null
        && url.IsAbsoluteUri
        && string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
        && string.Equals(url.Host, UpdateInfoValidator.AllowedHost, StringComparison.OrdinalIgnoreCase)
        && url.UserInfo.Length == 0
        && url.IsDefaultPort
        && url.Query.Length == 0
        && url.Fragment.Length == 0
        && url.AbsoluteUri.Length <= UpdateInfoValidator.MaxUrlLength
        // 解釈後の値ではなく受け取った文字列で判定する。
        && url.OriginalString.All(c => c > ' ' && c < 0x7f && c != '\\' && c != '@');
}
