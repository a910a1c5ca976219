/*
 * Lookup contract for other mails that share a feature value, leaving out excludedMailId and
 * capping results per feature at maxMailsPerFeature.
 */
namespace MailAnalyzer.Core.Abstractions;

/// <summary>
/// 一致した特徴値と、その値が現れた候補メールの組を返す。
/// </summary>
public interface ICampaignCandidateRepository
{
    IReadOnlyList<CandidateFeatureMatch> FindFeatureMatches(
        string excludedMailId,
        IReadOnlyList<CandidateFeature> features,
        int maxMailsPerFeature);
}
