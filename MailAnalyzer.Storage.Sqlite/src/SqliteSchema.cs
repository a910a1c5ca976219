using Microsoft.Data.Sqlite;

namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// The tables, columns and keys the repositories read and write. EnsureLatest creates the tables
/// that are absent on every open and never drops anything, so it is safe to run repeatedly. Child rows
/// cascade with their mail or analysis, so replacing an analysis removes its scores and findings.
/// </summary>
internal static class SqliteSchema
{
    private const string MailKey = "mail_id TEXT NOT NULL REFERENCES analyzed_mails(mail_id) ON DELETE CASCADE";
    private const string AnalysisKey = "analysis_id INTEGER NOT NULL REFERENCES mail_analyses(analysis_id) ON DELETE CASCADE";

    private static readonly (string Table, string[] Columns, string? Constraints)[] Tables =
    [
        ("analyzed_mails",
        [
            "mail_id TEXT NOT NULL PRIMARY KEY", "raw_file_sha256 TEXT NOT NULL UNIQUE", "source_format TEXT",
            "source_file_name TEXT", "source_file_path TEXT", "message_id TEXT", "mail_date TEXT", "mail_date_utc TEXT",
            "from_address TEXT", "from_address_normalized TEXT", "from_display_name TEXT", "from_display_name_normalized TEXT",
            "from_domain TEXT", "reply_to TEXT", "reply_to_normalized TEXT", "reply_to_domain TEXT",
            "return_path TEXT", "return_path_normalized TEXT", "return_path_domain TEXT", "subject TEXT", "subject_normalized TEXT",
            "text_body_length INTEGER", "html_body_exists INTEGER NOT NULL DEFAULT 0", "authentication_results TEXT",
            "spf_result TEXT", "dkim_result TEXT", "dmarc_result TEXT", "spf_mail_from_domain TEXT", "dkim_signature_domain TEXT",
            "dmarc_header_from_domain TEXT", "x_mailer TEXT", "x_mailer_normalized TEXT", "user_agent TEXT",
            "user_agent_normalized TEXT", "first_saved_at_utc TEXT", "last_saved_at_utc TEXT",
        ], null),
        ("analyzed_mail_sources",
        [
            MailKey, "raw_file_sha256 TEXT NOT NULL PRIMARY KEY", "source_file_path TEXT", "source_file_name TEXT",
            "first_seen_at_utc TEXT", "last_seen_at_utc TEXT",
        ], null),
        ("analyzed_mail_identity",
        [
            "mail_id TEXT NOT NULL PRIMARY KEY REFERENCES analyzed_mails(mail_id) ON DELETE CASCADE", "key_version INTEGER",
            "identity_key TEXT", "received_headers_hash TEXT", "computed_at_utc TEXT", "content_hash_version INTEGER",
            "body_plain_hash TEXT", "body_html_hash TEXT", "attachments_content_hash TEXT",
        ], null),
        ("mail_recipients",
        [
            MailKey, "recipient_kind TEXT NOT NULL", "ordinal INTEGER NOT NULL", "display_name TEXT", "address TEXT",
            "address_normalized TEXT",
        ], "PRIMARY KEY (mail_id, recipient_kind, ordinal)"),
        ("mail_received_headers", [MailKey, "header_index INTEGER NOT NULL", "raw_value TEXT"], "PRIMARY KEY (mail_id, header_index)"),
        ("mail_source_ip_candidates",
        [
            MailKey, "ordinal INTEGER NOT NULL", "ip_address TEXT", "received_header_index INTEGER", "source_header_excerpt TEXT",
            "ip_address_normalized TEXT",
        ], "PRIMARY KEY (mail_id, ordinal)"),
        ("mail_urls",
        [
            MailKey, "ordinal INTEGER NOT NULL", "raw_url TEXT", "host TEXT", "normalized_url TEXT", "registrable_domain TEXT",
            "path_pattern TEXT",
        ], "PRIMARY KEY (mail_id, ordinal)"),
        ("mail_attachments",
        [
            MailKey, "ordinal INTEGER NOT NULL", "file_name TEXT", "content_type TEXT", "size_bytes INTEGER",
            "content_disposition TEXT", "sha256 TEXT",
        ], "PRIMARY KEY (mail_id, ordinal)"),
        ("mail_parse_warnings",
        [
            MailKey, "ordinal INTEGER NOT NULL", "code TEXT", "severity TEXT", "field TEXT", "message TEXT",
            "indicates_incomplete_analysis INTEGER NOT NULL DEFAULT 0",
        ], "PRIMARY KEY (mail_id, ordinal)"),
        ("mail_analyses",
        [
            "analysis_id INTEGER PRIMARY KEY AUTOINCREMENT", MailKey, "rule_set_version TEXT NOT NULL", "analyzed_at_utc TEXT",
            "analysis_status TEXT", "attention_level TEXT", "primary_classification TEXT", "target TEXT",
            "recommended_action TEXT", "risk_score_total INTEGER",
        ], "UNIQUE (mail_id, rule_set_version)"),
        ("analysis_risk_scores", [AnalysisKey, "risk_category TEXT NOT NULL", "points INTEGER NOT NULL DEFAULT 0"],
            "PRIMARY KEY (analysis_id, risk_category)"),
        ("analysis_findings",
        [
            AnalysisKey, "ordinal INTEGER NOT NULL", "rule_id TEXT", "severity TEXT", "finding_category TEXT", "rule_category TEXT",
            "title TEXT", "description TEXT", "evidence TEXT", "impact_group TEXT", "score_category TEXT",
            "score_points INTEGER NOT NULL DEFAULT 0", "target_name TEXT",
        ], "PRIMARY KEY (analysis_id, ordinal)"),
        ("campaigns",
        [
            "campaign_id TEXT NOT NULL PRIMARY KEY", "status TEXT", "display_name TEXT", "first_detected_at_utc TEXT",
            "last_detected_at_utc TEXT", "primary_classification TEXT", "target TEXT", "relation_rule_version TEXT",
            "notes TEXT", "created_at_utc TEXT", "updated_at_utc TEXT",
        ], null),
        ("campaign_memberships",
        [
            "campaign_id TEXT NOT NULL REFERENCES campaigns(campaign_id) ON DELETE CASCADE", "mail_id TEXT NOT NULL",
            "relation_score REAL", "decision_status TEXT", "decision_source TEXT", "relation_rule_version TEXT", "reason TEXT",
            "created_at_utc TEXT", "updated_at_utc TEXT",
        ], "UNIQUE (campaign_id, mail_id)"),
        ("campaign_decision_history",
        [
            "history_id INTEGER PRIMARY KEY AUTOINCREMENT", "campaign_id TEXT NOT NULL", "mail_id TEXT", "decision TEXT",
            "decision_source TEXT", "reason TEXT", "rule_version TEXT", "relation_score REAL", "created_at_utc TEXT",
        ], null),
    ];

    public static void EnsureLatest(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        foreach (var (table, columns, constraints) in Tables)
        {
            Execute(connection, transaction,
                $"CREATE TABLE IF NOT EXISTS {table} ({string.Join(", ", constraints is null ? columns : [.. columns, constraints])});");
        }

        transaction.Commit();
    }

    /// <summary>Adds the source and identity rows that a stored mail lacks, one mail at a time.</summary>
    public static void RepairMissingRows(SqliteConnection connection)
    {
        var mailIds = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT m.mail_id FROM analyzed_mails m
WHERE NOT EXISTS (SELECT 1 FROM analyzed_mail_sources s WHERE s.raw_file_sha256 = m.raw_file_sha256)
   OR NOT EXISTS (SELECT 1 FROM analyzed_mail_identity i WHERE i.mail_id = m.mail_id);
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                mailIds.Add(reader.GetString(0));
            }
        }

        foreach (var mailId in mailIds)
        {
            using var transaction = connection.BeginTransaction();
            SqliteAnalyzedMailRepository.EnsureCanonicalRows(connection, transaction, mailId, DateTimeOffset.UtcNow);
            transaction.Commit();
        }
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
