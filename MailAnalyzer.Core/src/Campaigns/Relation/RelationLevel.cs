/*
 * Relation levels, lowest first; InsufficientEvidence is zero and below Low.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>候補メールとの関係の度合い。</summary>
public enum RelationLevel
{
    InsufficientEvidence,
    Low,
    Medium,
    High,
}
