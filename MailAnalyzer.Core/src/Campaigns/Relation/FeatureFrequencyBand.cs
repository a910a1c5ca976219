/*
 * Bands for how often a feature value occurs, plus a band for unknown frequency.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// 特徴値の出現頻度の帯。
/// </summary>
public enum FeatureFrequencyBand
{
    Rare,
    Limited,
    Common,
    KnownShared,
    UnknownFrequency,
}
