namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>One configured entry of the experience-based, host-only URL role catalog
/// (plan &#167; 6.6 / D2.6 / G2): a host known from prior campaign data, with its pre-assigned
/// <see cref="UrlHostRole"/>, optionally tied to the brand domain it routes to. See
/// <see cref="CampaignRelationSettings.KnownUrlHosts"/> for the exact-then-subdomain match
/// semantics.</summary>
public sealed record KnownUrlHost(string Host, UrlHostRole Role, string? BrandDomain = null);
