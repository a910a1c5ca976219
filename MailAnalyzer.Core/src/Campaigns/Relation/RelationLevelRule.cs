namespace MailAnalyzer.Core.Campaigns.Relation;

public sealed record StrengthByFrequency(
    RelationEvidenceStrength Rare,
    RelationEvidenceStrength Limited,
    RelationEvidenceStrength Common
)
{
    public RelationEvidenceStrength For(FeatureFrequencyBand band)
    {
        // Any band other than Rare or Limited, including values outside the enum, falls back to
        // the Common strength.
        return band switch
        {
            FeatureFrequencyBand.Rare => Rare,
            FeatureFrequencyBand.Limited => Limited,
            _ => Common
        };
    }
}

/// <summary>
/// Every minimum defaults to zero and every requirement to false. OnlySharedAssets requires the
/// SharedAssetLinksOnly evidence; PreventedBySharedAssets keeps evidence from known shared URL
/// hosts (the KnownShared band) from satisfying RequiresContextual.
/// </summary>
public sealed record RelationLevelRule(
    string Name,
    RelationLevel Level,
    int MinStrongCategories = 0,
    int MinModerateCategories = 0,
    int MinWeakCategories = 0,
    bool RequiresSupportingSignal = false,
    bool RequiresContextual = false,
    bool RequiresAnyPositive = false,
    bool RequiresEnoughComparableFields = false,
    bool OnlySharedAssets = false,
    bool PreventedBySharedAssets = false
);
