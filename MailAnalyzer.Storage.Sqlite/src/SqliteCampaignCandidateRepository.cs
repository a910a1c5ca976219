/*
 * Looks up other analyzed mails that share one mail's feature values, as candidates for campaign
 * inference. FindFeatureMatches opens one connection and asks BuildSql for a query per feature. It
 * binds the comparison key, the excluded mail id and a per-feature limit, and gathers every row
 * into one flat list tagged with the feature's type and key. Feature types held as columns on
 * analyzed_mails share one query template driven by MailColumns. Source IPs and URL hosts read
 * their own tables, and any other type has no query and is skipped.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Campaigns;

namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// Read-only access to the existing tables to enumerate candidate mails for campaign
/// inference. This repository never writes.
/// </summary>
public sealed class SqliteCampaignCandidateRepository : ICampaignCandidateRepository
{
    private readonly SqliteAnalysisDatabase _database;

    // Mail-derived features that live as columns on analyzed_mails:
    // (column compared with the key, column returned as the candidate value).
    private static readonly IReadOnlyDictionary<CampaignEvidenceType, (string Column, string ValueColumn)> MailColumns =
        new Dictionary<CampaignEvidenceType, (string, string)>
        {
            // Address, mailer and subject features compare on a normalized column but return the
            // raw column, so the candidate value keeps the original text; domain features use one
            // column for both.
            [CampaignEvidenceType.FromAddress] = ("from_address_normalized", "from_address"),
            [CampaignEvidenceType.FromDomain] = ("from_domain", "from_domain"),
            [CampaignEvidenceType.ReplyToAddress] = ("reply_to_normalized", "reply_to"),
            [CampaignEvidenceType.ReplyToDomain] = ("reply_to_domain", "reply_to_domain"),
            [CampaignEvidenceType.ReturnPathAddress] = ("return_path_normalized", "return_path"),
            [CampaignEvidenceType.ReturnPathDomain] = ("return_path_domain", "return_path_domain"),
            [CampaignEvidenceType.XMailer] = ("x_mailer_normalized", "x_mailer"),
            [CampaignEvidenceType.UserAgent] = ("user_agent_normalized", "user_agent"),
            [CampaignEvidenceType.SubjectNormalized] = ("subject_normalized", "subject")
        };

    public SqliteCampaignCandidateRepository(SqliteAnalysisDatabase database) => _database = database;

    public IReadOnlyList<CandidateFeatureMatch> FindFeatureMatches(
        string excludedMailId,
        IReadOnlyList<CandidateFeature> features,
        int maxMailsPerFeature)
    {
        var results = new List<CandidateFeatureMatch>();
        // An empty feature list returns an empty list without opening a connection.
        if (features.Count == 0)
        {
            return results;
        }

        using var connection = _database.OpenConnection();
        foreach (var feature in features)
        {
            var sql = BuildSql(feature.Type);
            // A type with no query contributes no rows instead of failing the whole lookup.
            if (sql is null)
            {
                continue;
            }

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            SqliteValues.Add(command, "$key", feature.ComparisonKey);
            SqliteValues.Add(command, "$self", excludedMailId);
            // The limit applies to each feature separately: three column features with a limit of
            // 50 can return up to 150 rows in all.
            SqliteValues.Add(command, "$limit", maxMailsPerFeature);

            // Each reader is disposed at the end of its loop pass, before the next command runs on
            // the same connection.
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new CandidateFeatureMatch(
                    feature.Type,
                    feature.ComparisonKey,
                    SqliteValues.GetRequiredString(reader, "mail_id"),
                    SqliteValues.GetNullableString(reader, "candidate_value"),
                    SqliteValues.GetNullableString(reader, "source_header_excerpt"),
                    SqliteValues.GetNullableDateTimeOffset(reader, "mail_date_utc")));
            }
        }

        return results;
    }

    private static string? BuildSql(CampaignEvidenceType type)
    {
        if (MailColumns.TryGetValue(type, out var columns))
        {
            // Column names come only from MailColumns; the key, excluded id and limit are bound as
            // parameters. Newest mails come first, and mail_id breaks ties so the order is stable.
            return $"SELECT mail_id, {columns.ValueColumn} AS candidate_value, NULL AS source_header_excerpt, mail_date_utc\n" +
                   $"FROM analyzed_mails\n" +
                   $"WHERE {columns.Column} = $key AND mail_id <> $self\n" +
                   "ORDER BY mail_date_utc DESC, mail_id\n" +
                   "LIMIT $limit;";
        }

        // The inner query picks at most $limit distinct mails, newest first, and leaves out $self.
        // The outer query then returns every candidate row of those mails for the key, ordered by
        // ordinal. With a limit of 2, a mail holding the same normalized IP twice yields two rows
        // but uses only one of the two mail slots.
        return type switch
        {
            CampaignEvidenceType.ObservedSourceIpCandidate =>
                "SELECT i.mail_id, i.ip_address AS candidate_value, i.source_header_excerpt, m.mail_date_utc\n" +
                "FROM mail_source_ip_candidates i\n" +
                "JOIN analyzed_mails m ON m.mail_id = i.mail_id\n" +
                "WHERE i.ip_address_normalized = $key\n" +
                // Bound by mails, not candidate rows: a mail carrying several IPs must
                // still count as one candidate matched by several features.
                "  AND i.mail_id IN (\n" +
                "      SELECT x.mail_id FROM mail_source_ip_candidates x\n" +
                "      JOIN analyzed_mails y ON y.mail_id = x.mail_id\n" +
                "      WHERE x.ip_address_normalized = $key AND x.mail_id <> $self\n" +
                "      GROUP BY x.mail_id\n" +
                "      ORDER BY MAX(y.mail_date_utc) DESC, x.mail_id\n" +
                "      LIMIT $limit)\n" +
                "ORDER BY m.mail_date_utc DESC, i.mail_id, i.ordinal;",

            // Sibling domains are matched by exact URL host only.
            CampaignEvidenceType.UrlHost =>
                "SELECT u.mail_id, u.host AS candidate_value, NULL AS source_header_excerpt, m.mail_date_utc\n" +
                "FROM mail_urls u\n" +
                "JOIN analyzed_mails m ON m.mail_id = u.mail_id\n" +
                "WHERE u.host = $key AND u.mail_id <> $self\n" +
                "GROUP BY u.mail_id\n" +
                "ORDER BY m.mail_date_utc DESC, u.mail_id\n" +
                "LIMIT $limit;",

            _ => null
        };
    }
}
