/*
 * Record pairing a campaign evidence type with the string key used to compare candidate features.
 */
namespace MailAnalyzer.Core.Abstractions;

using MailAnalyzer.Core.Campaigns;

public sealed record CandidateFeature(
    CampaignEvidenceType Type,
    string ComparisonKey);
