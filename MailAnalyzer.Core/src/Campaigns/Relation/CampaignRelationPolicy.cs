/*
 * Holds the tunable thresholds and lookup tables for grading how related two mails are, without
 * producing a score. BandFor turns a count of mails sharing a value into a frequency band, and
 * ProximityFor turns a time gap into a proximity band. FrequencyStrengths and
 * KnownUrlHostRoleStrengths give an evidence strength for each kind of match, and LevelRules sets
 * the minimum category counts and flags for each relation level. Every property is init-only, so a
 * variant is built with an initializer or a with expression, and Default is one shared instance
 * built from the defaults.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// Versioned summary of the non-scoring relationship rules.
/// </summary>
public sealed record CampaignRelationPolicy
{
    public const string DefaultRelationRuleVersion = "c3a-2026.10";

    public string RelationRuleVersion { get; init; } = DefaultRelationRuleVersion;

    /// <summary>
    /// Inclusive upper bounds read by BandFor: by default 0 to 2 mails is Rare, 3 to 5 is Limited
    /// and 6 or more is Common. If LimitedMaxMails is set below RareMaxMails, every count above
    /// RareMaxMails becomes Common and Limited never occurs.
    /// </summary>
    public int RareMaxMails { get; init; } = 2;
    public int LimitedMaxMails { get; init; } = 5;
    /// <summary>
    /// BandFor does not apply this value; it returns UnknownFrequency for a null count, so this
    /// setting only matters where a caller maps that band to another.
    /// </summary>
    public FeatureFrequencyBand UnknownFrequencyTreatedAs { get; init; } = FeatureFrequencyBand.Limited;

    /// <summary>
    /// Each entry holds three strengths. Reply-to address, return-path address and source IP
    /// matches start at Strong. An exact From address starts at Moderate and ends at Weak. The
    /// domain, mailer, user-agent, subject and URL-host kinds fall to Reference in the last
    /// position.
    /// </summary>
    public IReadOnlyDictionary<RelationEvidenceKind, StrengthByFrequency> FrequencyStrengths { get; init; } =
        new Dictionary<RelationEvidenceKind, StrengthByFrequency>
        {
            [RelationEvidenceKind.ReplyToAddressExact] = new(RelationEvidenceStrength.Strong, RelationEvidenceStrength.Strong, RelationEvidenceStrength.Moderate),
            [RelationEvidenceKind.ReturnPathAddressExact] = new(RelationEvidenceStrength.Strong, RelationEvidenceStrength.Strong, RelationEvidenceStrength.Moderate),
            [RelationEvidenceKind.ObservedSourceIpExact] = new(RelationEvidenceStrength.Strong, RelationEvidenceStrength.Strong, RelationEvidenceStrength.Moderate),
            [RelationEvidenceKind.FromAddressExact] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak),
            [RelationEvidenceKind.FromDomain] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
            [RelationEvidenceKind.ReplyToDomain] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
            [RelationEvidenceKind.ReturnPathDomain] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
            [RelationEvidenceKind.XMailerExact] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
            [RelationEvidenceKind.UserAgentExact] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
            [RelationEvidenceKind.SubjectNormalizedExact] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
            [RelationEvidenceKind.UrlHost] = new(RelationEvidenceStrength.Moderate, RelationEvidenceStrength.Weak, RelationEvidenceStrength.Reference),
        };

    /// <summary>
    /// Fixed strengths for URL hosts with a known role: CDN or static hosts get Reference and the
    /// other three roles get Weak.
    /// </summary>
    public IReadOnlyDictionary<UrlHostRole, RelationEvidenceStrength> KnownUrlHostRoleStrengths { get; init; } =
        new Dictionary<UrlHostRole, RelationEvidenceStrength>
        {
            [UrlHostRole.BrandOfficial] = RelationEvidenceStrength.Weak,
            [UrlHostRole.CdnOrStatic] = RelationEvidenceStrength.Reference,
            [UrlHostRole.RedirectOrShortener] = RelationEvidenceStrength.Weak,
            [UrlHostRole.SharedService] = RelationEvidenceStrength.Weak,
        };

    /// <summary>
    /// Has no initializer, so unless it is set it holds the zero value of RelationEvidenceStrength.
    /// </summary>
    public RelationEvidenceStrength ContextualStrength { get; init; }
    public int BrandClaimedSenderDowngradeSteps { get; init; } = 1;

    // The explicit 7-day same-week rule is a practical ceiling. Missing time is Unknown, never distance.
    public TimeSpan VeryCloseWithin { get; init; } = TimeSpan.FromHours(6);
    public TimeSpan CloseWithin { get; init; } = TimeSpan.FromHours(24);
    public TimeSpan NearbyWithin { get; init; } = TimeSpan.FromDays(3);
    public TimeSpan SameWeekWithin { get; init; } = TimeSpan.FromDays(7);
    public TemporalProximity SupportingTemporalMaxBand { get; init; } = TemporalProximity.Close;

    public ISet<RelationEvidenceCategory> TechnicalCategories { get; init; } =
        new HashSet<RelationEvidenceCategory>
        {
            RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceCategory.SendingInfrastructure,
            RelationEvidenceCategory.LinkInfrastructure,
            RelationEvidenceCategory.MessageGeneration,
        };
    public int MinComparableTechnicalFields { get; init; } = 3;

    /// <summary>
    /// Eight rules in order: two High, three Medium, then three Low. Each rule gives minimum
    /// numbers of categories at Strong, Moderate and Weak strength, plus flags for needing a
    /// supporting or contextual signal. Only the contextual-only and shared-assets-only Low rules
    /// set PreventedBySharedAssets.
    /// </summary>
    public IReadOnlyList<RelationLevelRule> LevelRules { get; init; } =
    new RelationLevelRule[]
    {
        new("HIGH_STRONG_PLUS_SECOND_CATEGORY", RelationLevel.High, MinStrongCategories: 1, MinModerateCategories: 2, MinWeakCategories: 0,
            RequiresSupportingSignal: false, RequiresContextual: false, OnlySharedAssets: false, PreventedBySharedAssets: false),
        new("HIGH_THREE_MODERATE_CATEGORIES", RelationLevel.High, MinStrongCategories: 0, MinModerateCategories: 3, MinWeakCategories: 0,
            RequiresSupportingSignal: false, RequiresContextual: false, OnlySharedAssets: false, PreventedBySharedAssets: false),
        new("MEDIUM_STRONG_SINGLE_CATEGORY", RelationLevel.Medium, MinStrongCategories: 1, MinModerateCategories: 0, MinWeakCategories: 0,
            RequiresSupportingSignal: false, RequiresContextual: false, OnlySharedAssets: false, PreventedBySharedAssets: false),
        new("MEDIUM_TWO_MODERATE_CATEGORIES", RelationLevel.Medium, MinStrongCategories: 0, MinModerateCategories: 2, MinWeakCategories: 0,
            RequiresSupportingSignal: false, RequiresContextual: false, OnlySharedAssets: false, PreventedBySharedAssets: false),
        new("MEDIUM_MODERATE_WITH_SUPPORT", RelationLevel.Medium, MinStrongCategories: 0, MinModerateCategories: 1, MinWeakCategories: 0,
            RequiresSupportingSignal: true, RequiresContextual: false, OnlySharedAssets: false, PreventedBySharedAssets: false),
        new("LOW_WEAK_TECHNICAL", RelationLevel.Low, MinStrongCategories: 0, MinModerateCategories: 0, MinWeakCategories: 1,
            RequiresSupportingSignal: false, RequiresContextual: false, OnlySharedAssets: false, PreventedBySharedAssets: false),
        new("LOW_CONTEXTUAL_ONLY", RelationLevel.Low, MinStrongCategories: 0, MinModerateCategories: 0, MinWeakCategories: 0,
            RequiresSupportingSignal: false, RequiresContextual: true, OnlySharedAssets: false, PreventedBySharedAssets: true),
        new("LOW_SHARED_ASSETS_ONLY", RelationLevel.Low, MinStrongCategories: 0, MinModerateCategories: 0, MinWeakCategories: 0,
            RequiresSupportingSignal: false, RequiresContextual: false, OnlySharedAssets: true, PreventedBySharedAssets: true),
    };

    public IReadOnlyList<KnownUrlHost> KnownUrlHosts { get; init; } = KnownUrlHostCatalog.DefaultEntries;

    /// <summary>
    /// Created once from the property defaults and shared by every caller that reads Default.
    /// </summary>
    public static CampaignRelationPolicy Default { get; } = new();

    /// <summary>
    /// For example, null gives UnknownFrequency, 2 gives Rare, 3 and 5 give Limited, and 6 gives
    /// Common. Zero or a negative count falls through to Rare.
    /// </summary>
    public FeatureFrequencyBand BandFor(int? mailsWithValue) =>
        mailsWithValue is null ? FeatureFrequencyBand.UnknownFrequency :
        mailsWithValue > RareMaxMails ? mailsWithValue > LimitedMaxMails ? FeatureFrequencyBand.Common : FeatureFrequencyBand.Limited :
        FeatureFrequencyBand.Rare;

    /// <summary>
    /// Each bound is inclusive and checked from smallest to largest. Exactly 6 hours is VeryClose,
    /// 6 hours and one minute is Close, 30 hours is Nearby, and 8 days is Distant. A negative gap
    /// is at most VeryCloseWithin, so it is VeryClose. The bounds must rise in order, or the later
    /// bands can't be reached.
    /// </summary>
    public TemporalProximity ProximityFor(TimeSpan? difference) =>
        difference is null ? TemporalProximity.Unknown :
        difference <= VeryCloseWithin ? TemporalProximity.VeryClose :
        difference <= CloseWithin ? TemporalProximity.Close :
        difference <= NearbyWithin ? TemporalProximity.Nearby :
        difference <= SameWeekWithin ? TemporalProximity.SameWeek :
        TemporalProximity.Distant;
}
