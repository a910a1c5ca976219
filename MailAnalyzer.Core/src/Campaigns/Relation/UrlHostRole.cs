/*
 * Unknown is declared first, so it is the zero and default value.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>URL ホストの役割。判定できない値は Unknown。</summary>
public enum UrlHostRole
{
    Unknown,
    BrandOfficial,
    CdnOrStatic,
    RedirectOrShortener,
    SharedService,
}
