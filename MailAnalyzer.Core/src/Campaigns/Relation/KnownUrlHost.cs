namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>One configured entry of the experience-based, host-only URL role catalog: a host
/// known from prior campaign data, with its pre-assigned <see cref="UrlHostRole"/>, optionally
/// tied to the brand domain it routes to. See <see cref="CampaignRelationPolicy.KnownUrlHosts"/>.</summary>
public sealed record KnownUrlHost(string Host, UrlHostRole Role, string? BrandDomain = null);
