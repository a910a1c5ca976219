/*
 * Fixed catalog of URL hostnames, each tagged with the role it plays, such as brand site, CDN,
 * redirector or shared service.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

public static class KnownUrlHostCatalog
{
    /// <summary>
    /// Only the two BrandOfficial entries set BrandDomain; the others leave it at its default.
    /// </summary>
    public static IReadOnlyList<KnownUrlHost> DefaultEntries { get; } =
    [
        new("www.saisoncard.co.jp", UrlHostRole.BrandOfficial, BrandDomain: "saisoncard.co.jp"),
        new("www.rakuten-card.co.jp", UrlHostRole.BrandOfficial, BrandDomain: "rakuten-card.co.jp"),
        new("image.card.jp.rakuten-static.com", UrlHostRole.CdnOrStatic),
        new("m.media-amazon.com", UrlHostRole.CdnOrStatic),
        new("r10.to", UrlHostRole.RedirectOrShortener),
        new("applink.rakuten-card.co.jp", UrlHostRole.RedirectOrShortener),
        new("www.youtube.com", UrlHostRole.SharedService),
        new("docs.google.com", UrlHostRole.SharedService),
        new("forms.gle", UrlHostRole.SharedService),
    ];
}
