/*
 * Persistence contract for campaigns, their member mails and a decision history that records
 * changes to both. A history entry is optional when a campaign is created or updated, but
 * SaveMembership requires one, so every stored membership change comes with its history record.
 * Campaigns can be fetched one at a time or listed. Memberships and history can be read back per
 * campaign or per mail.
 */
using MailAnalyzer.Core.Campaigns;

namespace MailAnalyzer.Core.Abstractions;

/// <summary>
/// 攻撃キャンペーンと、キャンペーンへのメール所属の永続化。
/// </summary>
public interface ICampaignRepository
{
    // --- キャンペーンのライフサイクル ---

    void CreateCampaign(Campaign campaign, CampaignDecisionHistoryEntry? history = null);

    void UpdateCampaign(Campaign campaign, CampaignDecisionHistoryEntry? history = null);

    /// <summary>
    /// The return type is nullable, so callers must handle the case where no campaign is returned.
    /// </summary>
    Campaign? GetCampaign(string campaignId);

    IReadOnlyList<Campaign> ListCampaigns();

    // --- メール所属 ---
    // 所属保存には判断履歴を伴う。

    void SaveMembership(CampaignMembership membership, CampaignDecisionHistoryEntry history);

    CampaignMembership? GetMembership(string campaignId, string mailId);

    IReadOnlyList<CampaignMembership> GetMembershipsByCampaign(string campaignId);

    IReadOnlyList<CampaignMembership> GetMembershipsByMail(string mailId);

    int CountActiveMembers(string campaignId);

    // --- 判断履歴 ---

    IReadOnlyList<CampaignDecisionHistoryEntry> GetHistoryByCampaign(string campaignId);

    IReadOnlyList<CampaignDecisionHistoryEntry> GetHistoryByMail(string mailId);
}
