/*
 * Stores campaigns, mail memberships and decision history in SQLite. Each public method opens its
 * own connection. Writes run in one transaction, and when a history entry is given, InsertHistory
 * adds it on that connection and transaction before Commit, so the change and its history row are
 * committed together or not at all. Reads go through QueryList, which binds an optional $id and
 * maps rows with ReadCampaign, ReadMembership or ReadHistory. SaveMembership upserts on
 * (campaign_id, mail_id) and requires a history entry, while the campaign writes make it optional.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Campaigns;
using Microsoft.Data.Sqlite;

namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// SQLite persistence for campaigns, memberships and decision history. A write that
/// carries a history entry appends that row in the same transaction.
/// </summary>
public sealed class SqliteCampaignRepository : ICampaignRepository
{
    private readonly SqliteAnalysisDatabase _database;

    public SqliteCampaignRepository(SqliteAnalysisDatabase database) => _database = database;

    public void CreateCampaign(Campaign campaign, CampaignDecisionHistoryEntry? history = null)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        using var connection = _database.OpenConnection();
        // If any step throws before Commit, disposing the uncommitted transaction rolls back both
        // the campaign row and the history row.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite rejects a command on a connection with an active transaction
            // unless the command is enlisted in that transaction, so every write command sets it.
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO campaigns (\n" +
                "    campaign_id, status, display_name, first_detected_at_utc, last_detected_at_utc,\n" +
                "    primary_classification, target, relation_rule_version, notes, created_at_utc, updated_at_utc)\n" +
                "VALUES ($campaign_id, $status, $display_name, $first_detected, $last_detected,\n" +
                "    $classification, $target, $rule_version, $notes, $created_at, $updated_at);";
            // Insert and update share this parameter set. The UPDATE text never references
            // $created_at, so an update leaves created_at_utc as first stored.
            AddCampaignParameters(command, campaign);
            command.ExecuteNonQuery();
        }

        if (history is not null)
        {
            InsertHistory(connection, transaction, history);
        }

        transaction.Commit();
    }

    public void UpdateCampaign(Campaign campaign, CampaignDecisionHistoryEntry? history = null)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE campaigns SET\n" +
                "    status = $status, display_name = $display_name,\n" +
                "    first_detected_at_utc = $first_detected, last_detected_at_utc = $last_detected,\n" +
                "    primary_classification = $classification, target = $target,\n" +
                "    relation_rule_version = $rule_version, notes = $notes, updated_at_utc = $updated_at\n" +
                "WHERE campaign_id = $campaign_id;";
            AddCampaignParameters(command, campaign);
            // Zero affected rows means no campaign has this id. Throwing here, before Commit,
            // discards the attempt and skips the history row.
            if (command.ExecuteNonQuery() == 0)
            {
                throw new InvalidOperationException($"キャンペーン({campaign.CampaignId})が存在しません。");
            }
        }

        if (history is not null)
        {
            InsertHistory(connection, transaction, history);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Returns null when no row matches, since FirstOrDefault sees an empty list.
    /// </summary>
    public Campaign? GetCampaign(string campaignId) =>
        QueryList("SELECT * FROM campaigns WHERE campaign_id = $id;", campaignId, ReadCampaign).FirstOrDefault();

    /// <summary>
    /// Passes a null id because this query has no $id parameter.
    /// </summary>
    public IReadOnlyList<Campaign> ListCampaigns() =>
        QueryList("SELECT * FROM campaigns ORDER BY created_at_utc, campaign_id;", null, ReadCampaign);

    private static void AddCampaignParameters(SqliteCommand c, Campaign campaign)
    {
        SqliteValues.Add(c, "$campaign_id", campaign.CampaignId);
        // Enums go through DbEnum and timestamps through DbUtc. ReadCampaign decodes them with
        // GetEnum and GetDateTimeOffset, so both sides must agree on the stored form.
        SqliteValues.Add(c, "$status", SqliteValues.DbEnum(campaign.Status));
        SqliteValues.Add(c, "$display_name", SqliteValues.Db(campaign.DisplayName));
        SqliteValues.Add(c, "$first_detected", SqliteValues.DbUtc(campaign.FirstDetectedAtUtc));
        SqliteValues.Add(c, "$last_detected", SqliteValues.DbUtc(campaign.LastDetectedAtUtc));
        SqliteValues.Add(c, "$classification", SqliteValues.DbEnum(campaign.PrimaryClassification));
        SqliteValues.Add(c, "$target", SqliteValues.Db(campaign.Target));
        SqliteValues.Add(c, "$rule_version", SqliteValues.Db(campaign.RelationRuleVersion));
        SqliteValues.Add(c, "$notes", SqliteValues.Db(campaign.Notes));
        SqliteValues.Add(c, "$created_at", SqliteValues.DbUtc(campaign.CreatedAtUtc));
        SqliteValues.Add(c, "$updated_at", SqliteValues.DbUtc(campaign.UpdatedAtUtc));
    }

    /// <summary>
    /// Reads columns by name from a SELECT *, so these names must match the campaigns schema.
    /// </summary>
    private static Campaign ReadCampaign(SqliteDataReader r) => new(
        SqliteValues.GetRequiredString(r, "campaign_id"),
        SqliteValues.GetEnum<CampaignStatus>(r, "status"),
        SqliteValues.GetNullableString(r, "display_name"),
        SqliteValues.GetNullableDateTimeOffset(r, "first_detected_at_utc"),
        SqliteValues.GetNullableDateTimeOffset(r, "last_detected_at_utc"),
        SqliteValues.GetNullableEnum<MailAnalyzer.Core.Models.PrimaryClassification>(r, "primary_classification"),
        SqliteValues.GetNullableString(r, "target"),
        SqliteValues.GetNullableString(r, "relation_rule_version"),
        SqliteValues.GetNullableString(r, "notes"),
        SqliteValues.GetDateTimeOffset(r, "created_at_utc"),
        SqliteValues.GetDateTimeOffset(r, "updated_at_utc"));

    public void SaveMembership(CampaignMembership membership, CampaignDecisionHistoryEntry history)
    {
        ArgumentNullException.ThrowIfNull(membership);
        ArgumentNullException.ThrowIfNull(history);
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // SQLite needs a unique constraint on (campaign_id, mail_id) for this conflict target.
            // Saving an existing pair again overwrites score, status, source, rule version, reason
            // and updated_at_utc, but keeps created_at_utc. That keeps the pair's place in the
            // created_at_utc ordering of the membership lists.
            command.CommandText =
                "INSERT INTO campaign_memberships (\n" +
                "    campaign_id, mail_id, relation_score, decision_status, decision_source,\n" +
                "    relation_rule_version, reason, created_at_utc, updated_at_utc)\n" +
                "VALUES ($campaign_id, $mail_id, $score, $status, $source, $rule_version, $reason, $created_at, $updated_at)\n" +
                "ON CONFLICT (campaign_id, mail_id) DO UPDATE SET\n" +
                "    relation_score = excluded.relation_score,\n" +
                "    decision_status = excluded.decision_status,\n" +
                "    decision_source = excluded.decision_source,\n" +
                "    relation_rule_version = excluded.relation_rule_version,\n" +
                "    reason = excluded.reason,\n" +
                "    updated_at_utc = excluded.updated_at_utc;";
            SqliteValues.Add(command, "$campaign_id", membership.CampaignId);
            SqliteValues.Add(command, "$mail_id", membership.MailId);
            SqliteValues.Add(command, "$score", SqliteValues.Db(membership.RelationScore));
            SqliteValues.Add(command, "$status", SqliteValues.DbEnum(membership.DecisionStatus));
            SqliteValues.Add(command, "$source", SqliteValues.DbEnum(membership.DecisionSource));
            SqliteValues.Add(command, "$rule_version", SqliteValues.Db(membership.RelationRuleVersion));
            SqliteValues.Add(command, "$reason", SqliteValues.Db(membership.Reason));
            SqliteValues.Add(command, "$created_at", SqliteValues.DbUtc(membership.CreatedAtUtc));
            SqliteValues.Add(command, "$updated_at", SqliteValues.DbUtc(membership.UpdatedAtUtc));
            command.ExecuteNonQuery();
        }

        // Every save writes one history row, even when it repeats the stored membership, so saving
        // the same state twice gives two history rows.
        InsertHistory(connection, transaction, history);
        transaction.Commit();
    }

    public CampaignMembership? GetMembership(string campaignId, string mailId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM campaign_memberships WHERE campaign_id = $campaign_id AND mail_id = $mail_id;";
        SqliteValues.Add(command, "$campaign_id", campaignId);
        SqliteValues.Add(command, "$mail_id", mailId);
        using var reader = command.ExecuteReader();
        // Only the first row is read; null when the pair has no membership.
        return reader.Read() ? ReadMembership(reader) : null;
    }

    public IReadOnlyList<CampaignMembership> GetMembershipsByCampaign(string campaignId) =>
        QueryList("SELECT * FROM campaign_memberships WHERE campaign_id = $id ORDER BY created_at_utc, mail_id;", campaignId, ReadMembership);

    public IReadOnlyList<CampaignMembership> GetMembershipsByMail(string mailId) =>
        QueryList("SELECT * FROM campaign_memberships WHERE mail_id = $id ORDER BY created_at_utc, campaign_id;", mailId, ReadMembership);

    public int CountActiveMembers(string campaignId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Any status other than Rejected counts as active: three memberships with one rejected
        // gives 2.
        command.CommandText = "SELECT COUNT(*) FROM campaign_memberships WHERE campaign_id = $id AND decision_status <> $rejected;";
        SqliteValues.Add(command, "$id", campaignId);
        SqliteValues.Add(command, "$rejected", SqliteValues.DbEnum(MembershipDecisionStatus.Rejected));
        // SQLite returns COUNT(*) as a 64-bit integer, which is narrowed to int here.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static CampaignMembership ReadMembership(SqliteDataReader r) => new(
        SqliteValues.GetRequiredString(r, "campaign_id"),
        SqliteValues.GetRequiredString(r, "mail_id"),
        SqliteValues.GetNullableDouble(r, "relation_score"),
        SqliteValues.GetEnum<MembershipDecisionStatus>(r, "decision_status"),
        SqliteValues.GetEnum<DecisionSource>(r, "decision_source"),
        SqliteValues.GetNullableString(r, "relation_rule_version"),
        SqliteValues.GetNullableString(r, "reason"),
        SqliteValues.GetDateTimeOffset(r, "created_at_utc"),
        SqliteValues.GetDateTimeOffset(r, "updated_at_utc"));

    /// <summary>
    /// history_id is never supplied on insert, so the database assigns it, and this ordering
    /// follows those ids.
    /// </summary>
    public IReadOnlyList<CampaignDecisionHistoryEntry> GetHistoryByCampaign(string campaignId) =>
        QueryList("SELECT * FROM campaign_decision_history WHERE campaign_id = $id ORDER BY history_id;", campaignId, ReadHistory);

    public IReadOnlyList<CampaignDecisionHistoryEntry> GetHistoryByMail(string mailId) =>
        QueryList("SELECT * FROM campaign_decision_history WHERE mail_id = $id ORDER BY history_id;", mailId, ReadHistory);

    private static void InsertHistory(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CampaignDecisionHistoryEntry h)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO campaign_decision_history (\n" +
            "    campaign_id, mail_id, decision, decision_source, reason, rule_version, relation_score, created_at_utc)\n" +
            "VALUES ($campaign_id, $mail_id, $decision, $source, $reason, $rule_version, $score, $created_at);";
        SqliteValues.Add(command, "$campaign_id", h.CampaignId);
        // MailId may be null for campaign-level decisions. Such rows appear in
        // GetHistoryByCampaign but never match GetHistoryByMail.
        SqliteValues.Add(command, "$mail_id", SqliteValues.Db(h.MailId));
        SqliteValues.Add(command, "$decision", SqliteValues.DbEnum(h.Decision));
        SqliteValues.Add(command, "$source", SqliteValues.DbEnum(h.DecisionSource));
        SqliteValues.Add(command, "$reason", SqliteValues.Db(h.Reason));
        SqliteValues.Add(command, "$rule_version", SqliteValues.Db(h.RuleVersion));
        SqliteValues.Add(command, "$score", SqliteValues.Db(h.RelationScore));
        SqliteValues.Add(command, "$created_at", SqliteValues.DbUtc(h.CreatedAtUtc));
        command.ExecuteNonQuery();
    }

    private static CampaignDecisionHistoryEntry ReadHistory(SqliteDataReader r) => new(
        SqliteValues.GetRequiredInt64(r, "history_id"),
        SqliteValues.GetRequiredString(r, "campaign_id"),
        SqliteValues.GetNullableString(r, "mail_id"),
        SqliteValues.GetEnum<CampaignDecision>(r, "decision"),
        SqliteValues.GetEnum<DecisionSource>(r, "decision_source"),
        SqliteValues.GetNullableString(r, "reason"),
        SqliteValues.GetNullableString(r, "rule_version"),
        SqliteValues.GetNullableDouble(r, "relation_score"),
        SqliteValues.GetDateTimeOffset(r, "created_at_utc"));

    /// <summary>
    /// Binds $id only when id is non-null, for queries with no parameter. All rows are mapped into
    /// the list before the reader and connection are disposed, so callers never hold an open
    /// reader.
    /// </summary>
    private IReadOnlyList<T> QueryList<T>(string sql, string? id, Func<SqliteDataReader, T> map)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (id is not null)
        {
            SqliteValues.Add(command, "$id", id);
        }

        var items = new List<T>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(map(reader));
        }

        return items;
    }
}
