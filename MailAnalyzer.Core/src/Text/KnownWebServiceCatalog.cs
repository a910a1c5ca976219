/*
 * Maps a domain, or any subdomain of it, to a service name and URL purpose from a fixed in-code
 * list. It returns null for blank or unlisted domains.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// 既知のWebサービスを、ドメイン(またはサブドメイン)の小さな信頼済みリストで識別するカタログ。
/// </summary>
public static class KnownWebServiceCatalog
{
    private static readonly (string Domain, string ServiceName, UrlPurpose Purpose)[] KnownServices =
    [
        ("andpad.jp", "ANDPAD", UrlPurpose.FileShare),
        ("andpad.co.jp", "ANDPAD", UrlPurpose.CompanyInfo)
    ];

    /// <summary>ドメイン(またはサブドメイン)がカタログに一致すれば、サービス名と分類を返す。</summary>
    public static (string ServiceName, UrlPurpose Purpose)? TryClassify(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return null;
        }

        // Entries are tried in array order, and the first match wins.
        foreach (var (serviceDomain, serviceName, purpose) in KnownServices)
        {
            if (DomainUtility.MatchesOrIsSubdomainOf(domain, serviceDomain))
            {
                return (serviceName, purpose);
            }
        }

        return null;
    }
}
