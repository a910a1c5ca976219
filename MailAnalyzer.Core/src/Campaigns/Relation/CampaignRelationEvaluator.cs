/*
 * Decides how strongly two analyzed mails are related by turning the candidate's match evidence
 * into scored relation evidence and picking a relation level from policy rules. Evaluate runs a
 * fixed pipeline over one mutable evidence list: map each distinct candidate item, downgrade
 * sender items whose domain falls under a configured brand domain, mark domain items made
 * redundant by an exact address, then append temporal, data-quality and negative items. Category
 * summaries are built before and again after the negatives are added. DecideLevel walks the
 * policy's level rules in order and returns the first that passes. All strengths, bands and
 * thresholds come from the policy given at construction.
 */
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.Core.Campaigns.Relation;

public sealed class CampaignRelationEvaluator
{
    private readonly CampaignRelationPolicy _policy;
    /// <summary>
    /// Lookup of configured URL hosts, keyed case-insensitively by host, so a comparison key
    /// differing only in case still finds its role.
    /// </summary>
    private readonly IReadOnlyDictionary<string, KnownUrlHost> _knownHosts;

    public CampaignRelationEvaluator(CampaignRelationPolicy? policy = null)
    {
        // A null policy falls back to CampaignRelationPolicy.Default, so every later step can read
        // _policy without null checks.
        _policy = policy ?? CampaignRelationPolicy.Default;
        // ToDictionary throws if two configured hosts are equal ignoring case, so the policy's
        // host list must be unique in that sense.
        _knownHosts = _policy.KnownUrlHosts.ToDictionary(h => h.Host, StringComparer.OrdinalIgnoreCase);
    }

    public CampaignRelationPolicy Policy => _policy;

    /// <summary>
    /// Convenience overload that takes the candidate's evidence from the CampaignCandidate and
    /// delegates to the main Evaluate.
    /// </summary>
    public CampaignRelationResult Evaluate(
        AnalyzedMailRecord current,
        CampaignCandidate candidate,
        AnalyzedMailRecord candidateRecord)
        => Evaluate(current, candidateRecord, candidate.Evidence);

    /// <summary>
    /// Main entry; each step below adds to or rewrites the same list, so their order decides what
    /// later steps can see.
    /// </summary>
    public CampaignRelationResult Evaluate(
        AnalyzedMailRecord current,
        AnalyzedMailRecord candidate,
        IReadOnlyList<CampaignMatchEvidence> candidateEvidence)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(candidateEvidence);

        // Collects every relation item; ApplyBrandClaimedSender, MarkRedundantDomainEvidence and
        // the negative step read and replace entries in place.
        var evidence = new List<RelationEvidence>();

        // 1) Map every observed candidate evidence into one or more relation-evidence items.
        foreach (var e in candidateEvidence.DistinctBy(e => (e.Type, e.ComparisonKey)))
        {
            // The loop keeps only the first item per (Type, ComparisonKey); types with no mapping
            // return null and are dropped.
            var mapped = MapCandidateEvidence(e);
            if (mapped is not null)
            {
                evidence.Add(mapped);
            }
        }

        // 2) Brand-claimed-sender downgrade and redundancy.
        ApplyBrandClaimedSender(evidence);
        // Flags FromDomain, ReplyToDomain or ReturnPathDomain items as redundant when the exact
        // address of the same header also matched, so BuildCategories does not count the domain on
        // top of the address.
        MarkRedundantDomainEvidence(evidence);

        // 3) Temporal proximity.
        AddTemporal(evidence, current.Data, candidate.Data);

        // 4) Data quality and negative evidence.
        var dataQualityMet = AddDataQuality(evidence, current.Data, candidate.Data);
        // This first summary lets AddNegatives check whether any technical category reached Weak
        // before negative items exist.
        var categories = BuildCategories(evidence);
        AddNegatives(evidence, categories, current.Data, candidate.Data);
        // Rebuilt so the returned summaries also list the negative items added just above.
        categories = BuildCategories(evidence);

        // 5) Level decision (config-driven, evaluated in priority order).
        var (level, rule) = DecideLevel(evidence, categories, dataQualityMet);

        // 6) Order evidence deterministically: category, then strength desc, then kind, then comparison_key.
        var ordered = evidence
            .OrderBy(e => e.Category)
            .ThenByDescending(e => e.Strength)
            .ThenBy(e => e.Kind)
            .ThenBy(e => e.ComparisonKey, StringComparer.Ordinal)
            .ToList();

        // The rule name is null when no level rule matched; the rule version comes from the policy
        // so results can be tied to the rule set used.
        return new CampaignRelationResult(
            current.MailId,
            candidate.MailId,
            level,
            _policy.RelationRuleVersion,
            rule,
            ordered,
            categories);
    }

    // --- Mapping ------------------------------------------------------------------

    private RelationEvidence? MapCandidateEvidence(CampaignMatchEvidence e)
    {
        // The shared mail count excludes the current mail, so the total includes it.
        int? total = e.SharedMailCount is { } n ? n + 1 : null;
        // Worked example for total: SharedMailCount 2 gives 3 mails carrying the value, which
        // BandFor turns into a frequency band; a null count stays null. Target, classification and
        // finding matches become fixed-strength contextual items without a band.
        return e.Type switch
        {
            CampaignEvidenceType.Target => Contextual(RelationEvidenceKind.SameTarget, e),
            CampaignEvidenceType.PrimaryClassification => Contextual(RelationEvidenceKind.SamePrimaryClassification, e),
            CampaignEvidenceType.CommonFinding => Contextual(RelationEvidenceKind.CommonFinding, e),
            CampaignEvidenceType.UrlHost => MapUrlHost(e, total),
            CampaignEvidenceType.FromAddress => MapTechnical(RelationEvidenceKind.FromAddressExact, e, total),
            CampaignEvidenceType.FromDomain => MapTechnical(RelationEvidenceKind.FromDomain, e, total),
            CampaignEvidenceType.ReplyToAddress => MapTechnical(RelationEvidenceKind.ReplyToAddressExact, e, total),
            CampaignEvidenceType.ReplyToDomain => MapTechnical(RelationEvidenceKind.ReplyToDomain, e, total),
            CampaignEvidenceType.ReturnPathAddress => MapTechnical(RelationEvidenceKind.ReturnPathAddressExact, e, total),
            CampaignEvidenceType.ReturnPathDomain => MapTechnical(RelationEvidenceKind.ReturnPathDomain, e, total),
            CampaignEvidenceType.ObservedSourceIpCandidate => MapTechnical(RelationEvidenceKind.ObservedSourceIpExact, e, total, RelationEvidenceCategory.SendingInfrastructure),
            CampaignEvidenceType.XMailer => MapTechnical(RelationEvidenceKind.XMailerExact, e, total, RelationEvidenceCategory.MessageGeneration),
            CampaignEvidenceType.UserAgent => MapTechnical(RelationEvidenceKind.UserAgentExact, e, total, RelationEvidenceCategory.MessageGeneration),
            CampaignEvidenceType.SubjectNormalized => MapTechnical(RelationEvidenceKind.SubjectNormalizedExact, e, total, RelationEvidenceCategory.MessageGeneration),
            _ => null,
        };
    }

    /// <summary>
    /// Scores a shared URL host either by frequency, when the host is not configured, or by the
    /// configured role's strength.
    /// </summary>
    private RelationEvidence MapUrlHost(CampaignMatchEvidence e, int? mailsWithValue)
    {
        var known = _knownHosts.TryGetValue(e.ComparisonKey, out var k) ? k : null;
        var role = known?.Role ?? UrlHostRole.Unknown;

        // Unconfigured hosts are treated like technical features: Positive link-infrastructure
        // evidence whose strength depends on how many mails share the host.
        if (role == UrlHostRole.Unknown)
        {
            var band = _policy.BandFor(mailsWithValue);
            var (strength, reason) = FrequencyStrength(RelationEvidenceKind.UrlHost, band);
            return new RelationEvidence(RelationEvidenceKind.UrlHost, RelationEvidenceCategory.LinkInfrastructure,
                RelationEvidenceNature.Positive, strength, e.ComparisonKey, e.CurrentValue, e.CandidateValue,
                band, mailsWithValue, UrlHostRole.Unknown, null, false, reason);
        }

        var roleStrength = _policy.KnownUrlHostRoleStrengths[role];
        // For example role BrandOfficial gives the reason "URL_ROLE_BRANDOFFICIAL".
        var roleName = "URL_ROLE_" + role.ToString().ToUpperInvariant();

        // Known hosts take their strength from the role, not from the frequency table.
        if (role == UrlHostRole.BrandOfficial)
        {
            // Official brand hosts become contextual brand/content evidence rather than link
            // infrastructure; the KnownShared band lets DecideLevel tell them apart from other
            // contextual items.
            return new RelationEvidence(RelationEvidenceKind.BrandOfficialUrlHost, RelationEvidenceCategory.BrandAndContent,
                RelationEvidenceNature.Contextual, roleStrength, e.ComparisonKey, e.CurrentValue, e.CandidateValue,
                FeatureFrequencyBand.KnownShared, mailsWithValue, role, null, false, roleName);
        }
        // Other configured roles stay Positive UrlHost items but with band KnownShared and role
        // strength; AddNegatives reads their non-Unknown role to detect links to shared assets
        // only.
        return new RelationEvidence(RelationEvidenceKind.UrlHost, RelationEvidenceCategory.LinkInfrastructure,
            RelationEvidenceNature.Positive, roleStrength, e.ComparisonKey, e.CurrentValue, e.CandidateValue,
            FeatureFrequencyBand.KnownShared, mailsWithValue, role, null, false, roleName);
    }

    /// <summary>
    /// Contextual items carry no frequency band, so DecideLevel counts them as context beyond
    /// shared assets.
    /// </summary>
    private RelationEvidence Contextual(RelationEvidenceKind kind, CampaignMatchEvidence e)
        => new(kind, RelationEvidenceCategory.BrandAndContent, RelationEvidenceNature.Contextual,
            _policy.ContextualStrength, e.ComparisonKey, e.CurrentValue, e.CandidateValue,
            null, null, null, null, false, "CONTEXTUAL");

    /// <summary>
    /// Address, route and generation features share this path; an explicit category takes
    /// precedence over DefaultCategory.
    /// </summary>
    private RelationEvidence MapTechnical(RelationEvidenceKind kind, CampaignMatchEvidence e, int? mailsWithValue, RelationEvidenceCategory? overrideCategory = null)
    {
        var band = _policy.BandFor(mailsWithValue);
        var (strength, reason) = FrequencyStrength(kind, band);
        return new RelationEvidence(kind, overrideCategory ?? DefaultCategory(kind),
            RelationEvidenceNature.Positive, strength, e.ComparisonKey, e.CurrentValue, e.CandidateValue,
            band, mailsWithValue, null, null, false, reason);
    }

    /// <summary>
    /// UnknownFrequency is looked up as the policy's UnknownFrequencyTreatedAs band, but the reason
    /// keeps the original band name, such as "FREQUENCY_UNKNOWNFREQUENCY", so the substitution
    /// stays visible.
    /// </summary>
    private (RelationEvidenceStrength Strength, string Reason) FrequencyStrength(RelationEvidenceKind kind, FeatureFrequencyBand band)
    {
        var effective = band == FeatureFrequencyBand.UnknownFrequency
            ? _policy.UnknownFrequencyTreatedAs
            : band;
        var strength = _policy.FrequencyStrengths[kind].For(effective);
        return (strength, "FREQUENCY_" + band.ToString().ToUpperInvariant());
    }

    /// <summary>
    /// Any kind not listed falls back to AddressAndRoute.
    /// </summary>
    private static RelationEvidenceCategory DefaultCategory(RelationEvidenceKind kind)
        => kind switch
        {
            RelationEvidenceKind.FromAddressExact => RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceKind.FromDomain => RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceKind.ReplyToAddressExact => RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceKind.ReplyToDomain => RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceKind.ReturnPathAddressExact => RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceKind.ReturnPathDomain => RelationEvidenceCategory.AddressAndRoute,
            RelationEvidenceKind.ObservedSourceIpExact => RelationEvidenceCategory.SendingInfrastructure,
            RelationEvidenceKind.XMailerExact => RelationEvidenceCategory.MessageGeneration,
            RelationEvidenceKind.UserAgentExact => RelationEvidenceCategory.MessageGeneration,
            RelationEvidenceKind.SubjectNormalizedExact => RelationEvidenceCategory.MessageGeneration,
            _ => RelationEvidenceCategory.AddressAndRoute,
        };

    /// <summary>
    /// Sender addresses or domains under a configured brand domain are weakened, since a mail
    /// claiming a brand as sender says little about a shared campaign.
    /// </summary>
    private void ApplyBrandClaimedSender(List<RelationEvidence> evidence)
    {
        // Brand domains are taken from configured URL hosts that name one; hosts without a
        // BrandDomain add nothing.
        var brandDomains = _policy.KnownUrlHosts
            .Where(h => h.BrandDomain is not null)
            .Select(h => h.BrandDomain!)
            .ToList();

        string? downgradedTo = null;
        for (var i = 0; i < evidence.Count; i++)
        {
            var e = evidence[i];
            if (e.Kind is not (RelationEvidenceKind.FromAddressExact
                or RelationEvidenceKind.FromDomain))
            {
                continue;
            }

            // FromDomain items already hold a domain; exact-address items have the domain
            // extracted from the address key.
            var domain = e.Kind == RelationEvidenceKind.FromDomain
                ? e.ComparisonKey
                : ComparisonValueNormalizer.ExtractDomain(e.ComparisonKey!);

            // Matches the brand domain itself or any subdomain: with brand "brand.example",
            // "mail.brand.example" matches via the ".brand.example" suffix, while
            // "notbrand.example" does not because the dot is required.
            var matched = brandDomains.FirstOrDefault(b => domain is not null
                && (string.Equals(domain, b, StringComparison.OrdinalIgnoreCase)
                    || domain.EndsWith("." + b, StringComparison.OrdinalIgnoreCase)));

            if (matched is not null)
            {
                downgradedTo = matched;
                // The downgrade is clamped at zero: strength value 3 with 2 steps becomes 1, while
                // value 1 with 2 steps becomes 0 rather than negative.
                var lower = (RelationEvidenceStrength)Math.Max(0, (int)e.Strength - _policy.BrandClaimedSenderDowngradeSteps);
                evidence[i] = e with
                {
                    Strength = lower,
                    StrengthReason = e.StrengthReason + ";BRAND_CLAIMED_SENDER_DOWNGRADE",
                };
            }
        }

        // One negative marker is added however many sender items matched; it names the brand
        // domain from the last match.
        if (downgradedTo is not null)
        {
            evidence.Add(new RelationEvidence(
                RelationEvidenceKind.BrandClaimedSenderAddress,
                RelationEvidenceCategory.Negative,
                RelationEvidenceNature.Negative,
                RelationEvidenceStrength.Reference,
                downgradedTo, null, null, null, null, null, null, false,
                "BRAND_CLAIMED_SENDER"));
        }
    }

    private static void MarkRedundantDomainEvidence(List<RelationEvidence> evidence)
    {
        var pairs = new[]
        {
            (RelationEvidenceKind.FromAddressExact, RelationEvidenceKind.FromDomain),
            (RelationEvidenceKind.ReplyToAddressExact, RelationEvidenceKind.ReplyToDomain),
            (RelationEvidenceKind.ReturnPathAddressExact, RelationEvidenceKind.ReturnPathDomain),
        };

        foreach (var (address, domain) in pairs)
        {
            // Domain items are marked only when the exact address of the same header is present;
            // otherwise the domain keeps counting.
            if (!evidence.Any(e => e.Kind == address))
            {
                continue;
            }
            for (var i = 0; i < evidence.Count; i++)
            {
                if (evidence[i].Kind == domain)
                {
                    evidence[i] = evidence[i] with { IsRedundant = true };
                }
            }
        }
    }

    private void AddTemporal(List<RelationEvidence> evidence, AnalyzedMailData a, AnalyzedMailData b)
    {
        // With either date missing no temporal item is added; AddDataQuality records the gap as
        // MailDateMissing instead.
        if (a.MailDate is null || b.MailDate is null)
        {
            return;
        }
        // Duration makes the gap absolute, so the order of the two mails does not matter.
        var delta = (a.MailDate.Value - b.MailDate.Value).Duration();
        var proximity = _policy.ProximityFor(delta);
        // Bands at or below SupportingTemporalMaxBand count as Weak support; DecideLevel uses the
        // same comparison for hasTemporalSupport.
        var strength = proximity <= _policy.SupportingTemporalMaxBand
            ? RelationEvidenceStrength.Weak
            : RelationEvidenceStrength.Reference;

        // The comparison key is the gap in hours to one decimal, e.g. a 90-minute gap gives
        // "1.5h".
        evidence.Add(new RelationEvidence(
            RelationEvidenceKind.TimeProximity,
            RelationEvidenceCategory.Temporal,
            RelationEvidenceNature.Contextual,
            strength,
            $"{delta.TotalHours:0.0}h", null, null, null, null, null, proximity, false,
            "TEMPORAL_" + proximity.ToString().ToUpperInvariant()));
    }

    /// <summary>
    /// Adds DataQuality markers for fields that cannot be compared and returns how many of eight
    /// technical fields both mails carry.
    /// </summary>
    private int AddDataQuality(List<RelationEvidence> evidence, AnalyzedMailData a, AnalyzedMailData b)
    {
        void Add(RelationEvidenceKind kind, string? detail = null)
            => evidence.Add(new RelationEvidence(kind, RelationEvidenceCategory.DataQuality, RelationEvidenceNature.DataQuality,
                RelationEvidenceStrength.Reference, detail, null, null, null, null, null, null, false, "DATA_QUALITY"));

        // These markers have Reference strength and DataQuality nature, so BuildCategories never
        // counts them toward a category's effective strength.
        if (a.MailDate is null || b.MailDate is null) Add(RelationEvidenceKind.MailDateMissing);
        if (a.ReplyToNormalized is null || b.ReplyToNormalized is null) Add(RelationEvidenceKind.ReplyToNotComparable);
        if (a.XMailerNormalized is null || b.XMailerNormalized is null) Add(RelationEvidenceKind.XMailerNotComparable);
        if (a.Urls.Count == 0 || b.Urls.Count == 0) Add(RelationEvidenceKind.UrlNotComparable);
        if (!HasComparableIp(a) || !HasComparableIp(b)) Add(RelationEvidenceKind.SourceIpNotComparable);

        // A field counts only when present on both mails; e.g. From, Return-Path and subject on
        // both with everything else missing on at least one side gives 3.
        var comparable = new[]
        {
            a.FromAddressNormalized is not null && b.FromAddressNormalized is not null,
            a.ReplyToNormalized is not null   && b.ReplyToNormalized is not null,
            a.ReturnPathNormalized is not null && b.ReturnPathNormalized is not null,
            HasComparableIp(a) && HasComparableIp(b),
            a.XMailerNormalized is not null && b.XMailerNormalized is not null,
            a.UserAgentNormalized is not null && b.UserAgentNormalized is not null,
            a.Urls.Any(u => u.Host is not null) && b.Urls.Any(u => u.Host is not null),
            a.SubjectNormalized is not null && b.SubjectNormalized is not null,
        }.Count(x => x);

        // The count is stored as the comparison key so the result shows how far below the policy
        // minimum the pair fell.
        if (comparable < _policy.MinComparableTechnicalFields)
        {
            Add(RelationEvidenceKind.FewComparableTechnicalFields, comparable.ToString());
        }
        return comparable;
    }

    private void AddNegatives(
        List<RelationEvidence> evidence,
        IReadOnlyList<RelationCategorySummary> categories,
        AnalyzedMailData a,
        AnalyzedMailData b)
    {
        void Add(RelationEvidenceKind kind, string? detail = null)
            => evidence.Add(new RelationEvidence(kind, RelationEvidenceCategory.Negative, RelationEvidenceNature.Negative,
                RelationEvidenceStrength.Reference, detail, null, null, null, null, null, null, false, "NEGATIVE"));

        // Only UrlHost kind is checked; official brand hosts were mapped to another kind and do
        // not affect this test.
        var urlEvidence = evidence.Where(e => e.Kind == RelationEvidenceKind.UrlHost).ToList();
        // When every shared link host has a configured role, the links point only at shared
        // assets; DecideLevel rules can require or react to this marker.
        if (urlEvidence.Count > 0 && urlEvidence.All(e => e.UrlHostRole != UrlHostRole.Unknown))
        {
            Add(RelationEvidenceKind.SharedAssetLinksOnly);
        }

        // Both mails expose a source IP yet no shared-IP evidence was mapped, so the IPs differ.
        if (HasComparableIp(a) && HasComparableIp(b)
            && !evidence.Any(e => e.Kind == RelationEvidenceKind.ObservedSourceIpExact))
        {
            Add(RelationEvidenceKind.SourceIpNotShared);
        }

        // Uses the summary built before negatives; no technical category at Weak or above adds
        // NoTechnicalEvidence.
        var anyTechnical = categories.Any(c => _policy.TechnicalCategories.Contains(c.Category)
            && c.EffectiveStrength is { } s && (int)s >= (int)RelationEvidenceStrength.Weak);
        if (!anyTechnical)
        {
            Add(RelationEvidenceKind.NoTechnicalEvidence);
        }
    }

    /// <summary>
    /// Reuses the candidate finder's feature extraction, so an IP counts as comparable exactly when
    /// the finder would produce an IP feature.
    /// </summary>
    private static bool HasComparableIp(AnalyzedMailData d)
        => CampaignCandidateFinder.ExtractObservedFeatures(d).Any(f => f.Feature.Type == CampaignEvidenceType.ObservedSourceIpCandidate);

    /// <summary>
    /// Produces one summary per category enum value, including empty ones, so consumers see every
    /// category.
    /// </summary>
    private IReadOnlyList<RelationCategorySummary> BuildCategories(IReadOnlyList<RelationEvidence> evidence)
    {
        var summaries = new List<RelationCategorySummary>();
        foreach (var category in Enum.GetValues<RelationEvidenceCategory>())
        {
            var items = evidence.Where(e => e.Category == category).ToList();
            // Redundant, negative and data-quality items are listed under their category but
            // ignored for its effective strength.
            var positive = items.Where(e => !e.IsRedundant && e.Nature is RelationEvidenceNature.Positive or RelationEvidenceNature.Contextual).ToList();
            // Effective strength is the highest remaining strength, or null when nothing counts.
            var effective = positive.Count == 0 ? (RelationEvidenceStrength?)null : positive.Max(e => e.Strength);
            summaries.Add(new RelationCategorySummary(category, effective, items, null));
        }
        return summaries;
    }

    private (RelationLevel Level, string? RuleName) DecideLevel(
        IReadOnlyList<RelationEvidence> evidence,
        IReadOnlyList<RelationCategorySummary> categories,
        int comparableFields)
    {
        var technical = categories.Where(c => _policy.TechnicalCategories.Contains(c.Category)).ToList();
        // Counts are cumulative: a category whose effective strength reaches a higher threshold
        // also counts toward every lower one.
        int CountAtLeast(RelationEvidenceStrength min) => technical.Count(c => c.EffectiveStrength is { } s && (int)s >= (int)min);

        var strongCats = CountAtLeast(RelationEvidenceStrength.Strong);
        var moderateCats = CountAtLeast(RelationEvidenceStrength.Moderate);
        var weakCats = CountAtLeast(RelationEvidenceStrength.Weak);
        // Includes official brand URL hosts; the next flag excludes items banded KnownShared so
        // rules can ignore context that comes only from them.
        var hasContextual = evidence.Any(e => e.Category == RelationEvidenceCategory.BrandAndContent);
        var hasContextualBeyondSharedAssets = evidence.Any(e => e.Category == RelationEvidenceCategory.BrandAndContent
            && e.FrequencyBand != FeatureFrequencyBand.KnownShared);
        var sharedAssetsOnly = evidence.Any(e => e.Kind == RelationEvidenceKind.SharedAssetLinksOnly);
        var hasTemporalSupport = evidence.Any(e => e.TemporalProximity is { } p && p <= _policy.SupportingTemporalMaxBand);
        var hasAnyPositive = evidence.Any(e => e.Nature is RelationEvidenceNature.Positive or RelationEvidenceNature.Contextual);
        var hasComparableEnough = comparableFields >= _policy.MinComparableTechnicalFields;

        // Rules are tried in policy order and the first whose every condition holds wins, so
        // earlier rules take priority.
        foreach (var rule in _policy.LevelRules)
        {
            if (strongCats < rule.MinStrongCategories) continue;
            if (moderateCats < rule.MinModerateCategories) continue;
            if (weakCats < rule.MinWeakCategories) continue;
            if (rule.RequiresSupportingSignal && !(hasContextual || hasTemporalSupport)) continue;
            // Rules prevented by shared assets need contextual evidence other than official brand
            // hosts; others accept any contextual item.
            if (rule.RequiresContextual && !(rule.PreventedBySharedAssets ? hasContextualBeyondSharedAssets : hasContextual)) continue;
            if (rule.OnlySharedAssets && !sharedAssetsOnly) continue;
            if (rule.RequiresAnyPositive && !hasAnyPositive) continue;
            if (rule.RequiresEnoughComparableFields && !hasComparableEnough) continue;

            return (rule.Level, rule.Name);
        }
        // When no rule matches, the pair is InsufficientEvidence with no rule name.
        return (RelationLevel.InsufficientEvidence, null);
    }
}
