namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// A single, individually auditable fact explaining why two mails stand in the
/// computed campaign relation. Compliance needs to be able to
/// point at exactly <em>this</em> token or <em>that</em> recipient and say "this is why
/// the tool judged them to be the same campaign".
/// </summary>
public sealed record RelationEvidence(
    RelationEvidenceKind Kind,
    RelationEvidenceCategory Category,
    RelationEvidenceNature Nature,
    RelationEvidenceStrength Strength,
    string ComparisonKey,
    string CurrentValue,
    string CandidateValue,
    FeatureFrequencyBand? FrequencyBand = null,
    int? MailsWithValue = null,
    UrlHostRole? UrlHostRole = null,
    TemporalProximity? TemporalProximity = null,
    bool IsRedundant = false,
    string? StrengthReason = null);

/// <summary>One per <see cref="RelationEvidenceCategory"/>: the category's evidence collapses into a
/// single effective strength, never a per-evidence sum -- <see cref="Evidence"/> is the itemised
/// audit trail behind that one strength.</summary>
public sealed record RelationCategorySummary(
    RelationEvidenceCategory Category,
    RelationEvidenceStrength? EffectiveStrength,
    IReadOnlyList<RelationEvidence> Evidence,
    string? AggregationNote = null);

/// <summary>The fully-computed relation of two mails: a per-mail evidence trail, the
/// per-category aggregation, the matched level, and which relation-rule revision produced
/// it.</summary>
public sealed record CampaignRelationResult(
    string CurrentMailId,
    string CandidateMailId,
    RelationLevel Level,
    string RelationRuleVersion,
    string? MatchedRuleName,
    IReadOnlyList<RelationEvidence> Evidence,
    IReadOnlyList<RelationCategorySummary> Categories)
{
    /// <summary>
    /// Redundant strengthening items are dropped here but stay in Evidence, so the audit trail
    /// still lists them. The other views below do not filter on IsRedundant. Each access re-runs
    /// the filter and builds a new list.
    /// </summary>
    public IReadOnlyList<RelationEvidence> StrengtheningEvidence =>
        Evidence.Where(e => e.Nature == RelationEvidenceNature.Positive && !e.IsRedundant).ToList();
    public IReadOnlyList<RelationEvidence> ContextualEvidence =>
        Evidence.Where(e => e.Nature == RelationEvidenceNature.Contextual).ToList();
    /// <summary>
    /// Weakening evidence is the Negative nature; there is no Weakening member on
    /// RelationEvidenceNature.
    /// </summary>
    public IReadOnlyList<RelationEvidence> WeakeningEvidence =>
        Evidence.Where(e => e.Nature == RelationEvidenceNature.Negative).ToList();
    public IReadOnlyList<RelationEvidence> DataQualityNotes =>
        Evidence.Where(e => e.Nature == RelationEvidenceNature.DataQuality).ToList();

    /// <summary>
    /// Single throws InvalidOperationException when the category is absent or listed twice, so
    /// Categories must hold exactly one summary for every category that callers ask for.
    /// </summary>
    public RelationCategorySummary Category(RelationEvidenceCategory category) =>
        Categories.Single(c => c.Category == category);
}
