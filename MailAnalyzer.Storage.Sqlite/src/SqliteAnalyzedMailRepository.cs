/*
 * Stores parsed mails and their rule-set analyses in SQLite, and finds stored mails that are the
 * same message. Save runs in one transaction. It looks the raw-file SHA-256 up in analyzed_mails
 * and analyzed_mail_sources. If neither has it, MailIdentityMatcher compares the incoming identity
 * facts with candidates chosen by Message-ID or a one-second date window. The mail is then
 * rewritten, linked as an extra source of an existing mail, or inserted new, before the analysis
 * is written if needed. LoadStoredFacts rebuilds identity facts from stored rows for matching, and
 * LoadMail rebuilds a full record from the mail row, its child tables and the analysis tables.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// Every public method opens its own connection from _database and disposes it before returning, so
/// no connection or transaction is shared between calls.
/// </summary>
public sealed class SqliteAnalyzedMailRepository : IAnalyzedMailRepository, ISameMailLookup
{
    /// <summary>
    /// SET list used by UpdateMail. It leaves out mail_id, raw_file_sha256 and first_saved_at_utc,
    /// so a re-save keeps the mail's key, its SHA and its first-saved time and only moves
    /// last_saved_at_utc forward through $now. Its parameter names must match those bound in
    /// AddMailParameters.
    /// </summary>
    private const string MailColumnAssignments = """
source_format = $source_format, source_file_name = $source_file_name, source_file_path = $source_file_path,
message_id = $message_id, mail_date = $mail_date, mail_date_utc = $mail_date_utc,
from_address = $from_address, from_address_normalized = $from_address_normalized,
from_display_name = $from_display_name, from_display_name_normalized = $from_display_name_normalized,
from_domain = $from_domain,
reply_to = $reply_to, reply_to_normalized = $reply_to_normalized, reply_to_domain = $reply_to_domain,
return_path = $return_path, return_path_normalized = $return_path_normalized, return_path_domain = $return_path_domain,
subject = $subject, subject_normalized = $subject_normalized,
text_body_length = $text_body_length, html_body_exists = $html_body_exists,
authentication_results = $authentication_results,
spf_result = $spf_result, dkim_result = $dkim_result, dmarc_result = $dmarc_result,
spf_mail_from_domain = $spf_mail_from_domain, dkim_signature_domain = $dkim_signature_domain,
dmarc_header_from_domain = $dmarc_header_from_domain,
x_mailer = $x_mailer, x_mailer_normalized = $x_mailer_normalized,
user_agent = $user_agent, user_agent_normalized = $user_agent_normalized,
last_saved_at_utc = $now
""";

    /// <summary>
    /// Child tables keyed by mail_id that Save empties before InsertMailChildren refills them on a
    /// re-save of the same raw file. Each table that InsertMailChildren writes is listed here; a
    /// table left out would gain a second copy of its rows on each re-save. The names are joined
    /// into the SQL text rather than bound as parameters.
    /// </summary>
    private static readonly string[] MailChildTables =
    [
        "mail_recipients",
        "mail_received_headers",
        "mail_source_ip_candidates",
        "mail_urls",
        "mail_attachments",
        "mail_parse_warnings",
    ];

    private readonly SqliteAnalysisDatabase _database;
    /// <summary>
    /// Read once per Save, so every timestamp written by one save carries the same instant.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public SqliteAnalyzedMailRepository(SqliteAnalysisDatabase database, TimeProvider? timeProvider = null)
    {
        _database = database;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public AnalyzedMailSaveResult Save(AnalyzedMailData mail, AnalyzedMailAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(mail);
        ArgumentNullException.ThrowIfNull(analysis);
        // A blank SHA-256 is rejected because the mail lookup, the analyzed_mail_sources link and
        // the identity facts are all keyed on it.
        if (string.IsNullOrWhiteSpace(mail.RawFileSha256))
        {
            throw new ArgumentException("RawFileSha256が空のメールは保存できません。", nameof(mail));
        }

        // Taken once so the mail row, source row, identity row and analysis of this save share one
        // timestamp.
        var now = _timeProvider.GetUtcNow();
        using var connection = _database.OpenConnection();
        // All writes below share this transaction; if anything throws before Commit, disposing it
        // rolls every step back, including a half-written list of child rows.
        using var transaction = connection.BeginTransaction();

        // Built from the incoming data before any lookup; the same facts feed the matcher and the
        // identity row.
        var facts = ToIdentityFacts(mail);
        // shaMatch is true when the SHA is a mail's own raw file; an id with false means the SHA
        // was earlier linked as an extra source of that mail.
        var (shaMailId, shaMatch) = FindMailForSha256(connection, transaction, mail.RawFileSha256);
        string mailId;
        // Stays default when the SHA already points to a mail, because the matcher is not run on
        // that path.
        MailIdentityVerdict verdict = default;
        var createdNewMail = false;
        // True when the mail row and its children are written from this data; it forces the
        // analysis for this rule-set version to be rewritten below.
        var mailWritten = true;
        if (shaMailId is not null)
        {
            mailId = shaMailId;
            // Same raw file seen again: the mail row is overwritten, every child list replaced and
            // the identity row refreshed, while mailId stays the same.
            if (shaMatch)
            {
                UpdateMail(connection, transaction, mailId, mail, now);
                // Delete then insert instead of diffing, so lists that shrank or changed order end
                // up matching the new data exactly.
                foreach (var table in MailChildTables)
                {
                    Execute(
                        connection,
                        transaction,
                        "DELETE FROM " + table + " WHERE mail_id = $mail_id;",
                        ("$mail_id", mailId));
                }

                InsertMailChildren(connection, transaction, mailId, mail);
                // The identity row is refreshed with the new fingerprint; the merge in
                // UpsertIdentity decides which stored content hashes survive.
                UpsertIdentity(connection, transaction, mailId, facts, mail.ContentFingerprint, now);
            }
            else
            {
                // The SHA belongs to a mail stored from another raw file. That mail's row is left
                // as is, and only its own source and identity rows are backfilled if missing.
                mailWritten = false;
                EnsureCanonicalRows(connection, transaction, mailId, now);
            }

            // Refreshes the path, name and last-seen time of the source row for this SHA; the
            // owner check inside it has already been passed by FindMailForSha256.
            UpsertSource(connection, transaction, mailId, mail, now);
        }
        else
        {
            // Candidates are looked up with the raw MessageId as well as the one carried in the
            // facts, so either stored spelling can match.
            var resolution = MailIdentityMatcher.Resolve(facts, LoadCandidates(connection, transaction, facts, mail.MessageId));
            verdict = resolution.Verdict;
            if (resolution.Verdict == MailIdentityVerdict.SameMail && resolution.MatchedMailId is { } matchedId)
            {
                // 同一実体は既存のメールレコードに集約し、こちら側のSHA-256をぶら下げるだけにする。
                mailId = matchedId;
                mailWritten = false;
                // Backfilled before UpsertSource, so the matched mail's own SHA gets its source
                // row next to the one added for this file.
                EnsureCanonicalRows(connection, transaction, mailId, now);
                UpsertSource(connection, transaction, mailId, mail, now);
            }
            else
            {
                // Every verdict reaching this branch creates a new record, including SameMail without
                // a matched id.
                createdNewMail = true;
                // Mail ids are fresh GUIDs in the hyphenated "D" form.
                mailId = Guid.NewGuid().ToString("D");
                // The mail row is inserted first, then the rows that carry its mail_id.
                InsertMail(connection, transaction, mailId, mail, now);
                InsertMailChildren(connection, transaction, mailId, mail);
                // A new mail also gets a source row, so its SHA can be found in both
                // analyzed_mails and analyzed_mail_sources.
                UpsertSource(connection, transaction, mailId, mail, now);
                UpsertIdentity(connection, transaction, mailId, facts, mail.ContentFingerprint, now);
            }
        }

        // Checked before the delete below, because the reported save kind depends on whether this
        // version already had an analysis.
        var hadAnalysis = ExistsAnalysis(connection, transaction, mailId, analysis.RuleSetVersion);
        // Worked cases: mail written from this data gives true; merged or source-only save whose
        // version has no analysis gives true; merged or source-only save whose version already has
        // one gives false, and the stored analysis is kept.
        var analysisWritten = mailWritten || !hadAnalysis;
        if (analysisWritten)
        {
            // Removing the old row for this mail and version first means that, through this
            // method, one row per version remains after the insert.
            Execute(
                connection,
                transaction,
                "DELETE FROM mail_analyses WHERE mail_id = $mail_id AND rule_set_version = $version;",
                ("$mail_id", mailId),
                ("$version", analysis.RuleSetVersion));
            InsertAnalysis(connection, transaction, mailId, analysis);
        }

        transaction.Commit();
        // A newly created record reports NewMail. No analysis written reports SourceUpdated. A
        // replaced analysis for a version that already had one reports AnalysisReplaced, even when
        // the version is unchanged. Everything else reports AnalysisAdded, which includes a new
        // rule-set version added to an existing mail.
        var kind = createdNewMail
            ? AnalyzedMailSaveKind.NewMail
            : !analysisWritten
                ? AnalyzedMailSaveKind.SourceUpdated
                : hadAnalysis ? AnalyzedMailSaveKind.AnalysisReplaced : AnalyzedMailSaveKind.AnalysisAdded;
        // IdentityVerdict carries the matcher's result only for saves that reached it; saves
        // decided by the SHA carry the default value.
        return new AnalyzedMailSaveResult(mailId, kind)
        {
            IdentityVerdict = verdict,
        };
    }

    /// <summary>
    /// Returns null when no analyzed_mails row has this id.
    /// </summary>
    public AnalyzedMailRecord? GetByMailId(string mailId)
    {
        using var connection = _database.OpenConnection();
        return LoadMail(connection, mailId);
    }

    /// <summary>
    /// Looks only at each mail's own raw_file_sha256, so a SHA stored solely as an extra source in
    /// analyzed_mail_sources gives null here.
    /// </summary>
    public AnalyzedMailRecord? FindByRawFileSha256(string rawFileSha256)
    {
        using var connection = _database.OpenConnection();
        var mailId = FindMailIdBySha256(connection, transaction: null, rawFileSha256);
        return mailId is null ? null : LoadMail(connection, mailId);
    }

    /// <summary>
    /// Exact text match on message_id, without the angle-bracket variant that LoadCandidates also
    /// tries. Ids come oldest saved first, ties broken by id, and an unknown Message-ID gives an
    /// empty list.
    /// </summary>
    public IReadOnlyList<string> FindMailIdsByMessageId(string messageId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT mail_id FROM analyzed_mails WHERE message_id = $message_id ORDER BY first_saved_at_utc, mail_id;";
        SqliteValues.Add(command, "$message_id", messageId);
        var result = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    public int CountMails()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM analyzed_mails;";
        // COUNT(*) comes back as a 64-bit integer; Convert narrows it to int and throws
        // OverflowException past int range.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Compares the stored facts of mailId, content included, with candidates that share its
    /// Message-ID or its one-second date window. It returns the ids whose comparison gives
    /// SameMail, in candidate order (first_saved_at_utc, then mail_id). A null or blank id throws.
    /// </summary>
    public IReadOnlyList<string> FindSameMailIds(string mailId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mailId);
        using var connection = _database.OpenConnection();
        // Facts come from stored rows only, so the result reflects what was saved, not a fresh
        // parse of the file.
        var incoming = LoadStoredFacts(connection, transaction: null, mailId);
        if (incoming is null)
        {
            // An unknown mail id has nothing to compare and yields an empty list rather than an
            // error.
            return Array.Empty<string>();
        }

        var result = new List<string>();
        // No raw Message-ID is passed, so only the stored value and its bracketed form are tried.
        foreach (var candidate in LoadCandidates(connection, transaction: null, incoming, rawMessageId: null))
        {
            // The mail matches its own query whenever it has a Message-ID or a date, so its own id
            // is skipped here.
            if (string.Equals(candidate.MailId, mailId, StringComparison.Ordinal))
            {
                continue;
            }

            // Only a SameMail verdict counts; every other verdict leaves the candidate out.
            if (MailIdentityMatcher.Compare(candidate.Facts, incoming).Verdict == MailIdentityVerdict.SameMail)
            {
                result.Add(candidate.MailId);
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the SHA in both tables that can hold it: analyzed_mails for each mail's own raw file
    /// and analyzed_mail_sources for every linked raw file. If both name a mail but different ones,
    /// the save stops with an exception. An own-file hit wins and reports true; otherwise the
    /// sources owner, or null, comes back with false.
    /// </summary>
    private static (string? MailId, bool IsMatch) FindMailForSha256(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sha256)
    {
        var mailId = FindMailIdBySha256(connection, transaction, sha256);
        var owner = ScalarString(
            connection,
            transaction,
            "SELECT mail_id FROM analyzed_mail_sources WHERE raw_file_sha256 = $sha;",
            ("$sha", sha256));
        if (mailId is not null && owner is not null && mailId != owner)
        {
            throw new InvalidOperationException(
                "同じSHA-256が別々のメールに登録されています。誤ったメールに紐づけないため、保存を中止しました。");
        }

        // Example: a SHA only in sources, owned by mail A, gives (A, false); a SHA in neither
        // table gives (null, false).
        return mailId is not null ? (mailId, true) : (owner, false);
    }

    /// <summary>
    /// Runs one parameterized query and returns the first column of the first row as a string. No
    /// row, a NULL or a non-text value each give null.
    /// </summary>
    private static string? ScalarString(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            SqliteValues.Add(command, name, value);
        }

        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Existence test only; LIMIT 1 stops at the first matching analysis.
    /// </summary>
    private static bool ExistsAnalysis(SqliteConnection connection, SqliteTransaction transaction, string mailId, string version)
    {
        return ScalarString(connection, transaction, "SELECT mail_id FROM mail_analyses WHERE mail_id = $mail_id AND rule_set_version = $version LIMIT 1;", ("$mail_id", mailId), ("$version", version)) is not null;
    }

    /// <summary>
    /// Only To recipients, in input order, each as its address or, when that is blank, its display
    /// name. LoadStoredFacts rebuilds the same list from mail_recipients, so incoming and stored
    /// facts are built the same way.
    /// </summary>
    private static IEnumerable<string?> ToAddresses(IEnumerable<StoredMailRecipient> recipients) =>
        recipients.Where(r => r.Kind == MailRecipientKind.To)
            .Select(r => string.IsNullOrWhiteSpace(r.Address) ? r.DisplayName : r.Address);

    /// <summary>
    /// Gathers the fields that MailIdentityFacts uses from incoming data; LoadStoredFacts passes
    /// the same fields in the same order from stored rows.
    /// </summary>
    private static MailIdentityFacts ToIdentityFacts(AnalyzedMailData mail) => MailIdentityFacts.Create(
        mail.RawFileSha256,
        mail.MessageId,
        mail.MailDate,
        mail.FromAddress,
        mail.Subject,
        ToAddresses(mail.Recipients),
        mail.ReceivedHeaders,
        MailContentFactsBuilder.FromData(mail),
        MailHeaderFactsBuilder.FromData(mail));

    /// <summary>
    /// Rebuilds identity facts for a stored mail from its rows, or returns null when the mail row
    /// is missing. With includeContent false, the content and header facts stay null and the URL,
    /// attachment, warning, fingerprint and Cc queries are skipped; EnsureCanonicalRows uses that
    /// form.
    /// </summary>
    private static MailIdentityFacts? LoadStoredFacts(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string mailId,
        bool includeContent = true)
    {
        // 照合に使うのは「実際に保存されている」事実だけにする。
        string? rawSha256, messageId, dateUtcText, fromAddress, subject;
        string? replyTo, replyToNormalized, returnPath, returnPathNormalized, fromDisplayName, authenticationResults;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT raw_file_sha256, message_id, mail_date_utc, from_address, subject,
       reply_to, reply_to_normalized, return_path, return_path_normalized, from_display_name, authentication_results
FROM analyzed_mails WHERE mail_id = $mail_id;
""";
            SqliteValues.Add(command, "$mail_id", mailId);
            using var reader = command.ExecuteReader();
            // A missing mail row ends the method here, before any child query runs.
            if (!reader.Read())
            {
                return null;
            }

            rawSha256 = SqliteValues.GetNullableString(reader, "raw_file_sha256");
            messageId = SqliteValues.GetNullableString(reader, "message_id");
            dateUtcText = SqliteValues.GetNullableString(reader, "mail_date_utc");
            fromAddress = SqliteValues.GetNullableString(reader, "from_address");
            subject = SqliteValues.GetNullableString(reader, "subject");
            replyTo = SqliteValues.GetNullableString(reader, "reply_to");
            replyToNormalized = SqliteValues.GetNullableString(reader, "reply_to_normalized");
            returnPath = SqliteValues.GetNullableString(reader, "return_path");
            returnPathNormalized = SqliteValues.GetNullableString(reader, "return_path_normalized");
            fromDisplayName = SqliteValues.GetNullableString(reader, "from_display_name");
            authenticationResults = SqliteValues.GetNullableString(reader, "authentication_results");
        }

        // Same To-only, address-or-display-name rule as ToAddresses, read back in stored ordinal
        // order.
        var recipientAddresses = new List<string?>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT address, display_name FROM mail_recipients WHERE mail_id = $mail_id AND recipient_kind = 'To' ORDER BY ordinal;";
            SqliteValues.Add(command, "$mail_id", mailId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var address = SqliteValues.GetNullableString(reader, "address");
                recipientAddresses.Add(string.IsNullOrWhiteSpace(address) ? SqliteValues.GetNullableString(reader, "display_name") : address);
            }
        }

        // Kept in header_index order, the order in which InsertMailChildren wrote them.
        var receivedHeaders = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT raw_value FROM mail_received_headers WHERE mail_id = $mail_id ORDER BY header_index;";
            SqliteValues.Add(command, "$mail_id", mailId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                receivedHeaders.Add(reader.GetString(0));
            }
        }

        MailContentFacts? content = null;
        MailHeaderFacts? header = null;
        if (includeContent)
        {
            var urls = new List<string?>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The normalized URL is preferred, and the raw URL is used when normalized_url is
                // NULL.
                command.CommandText = "SELECT coalesce(normalized_url, raw_url) AS u FROM mail_urls WHERE mail_id = $mail_id;";
                SqliteValues.Add(command, "$mail_id", mailId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    urls.Add(SqliteValues.GetNullableString(reader, "u"));
                }
            }

            var attachments = new List<(string? Name, string? Type, long? Size)>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT file_name, content_type, size_bytes FROM mail_attachments WHERE mail_id = $mail_id;";
                SqliteValues.Add(command, "$mail_id", mailId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    attachments.Add((
                        SqliteValues.GetNullableString(reader, "file_name"),
                        SqliteValues.GetNullableString(reader, "content_type"),
                        SqliteValues.GetNullableInt64(reader, "size_bytes")));
                }
            }

            var warnings = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT code FROM mail_parse_warnings WHERE mail_id = $mail_id;";
                SqliteValues.Add(command, "$mail_id", mailId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    warnings.Add(reader.GetString(0));
                }
            }

            // コンテンツ系の列（バージョンと各ハッシュ）は元の各パートから再計算せず、
            // 保存済みの値だけを重複判定に使う。
            var columns = new ContentFingerprintColumns.Columns(null, null, null, null);
            // When the mail has no identity row, all four columns stay null.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT content_hash_version, body_plain_hash, body_html_hash, attachments_content_hash FROM analyzed_mail_identity WHERE mail_id = $mail_id;";
                SqliteValues.Add(command, "$mail_id", mailId);
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    columns = new ContentFingerprintColumns.Columns(
                        reader.IsDBNull(0) ? null : reader.GetInt32(0),
                        SqliteValues.GetNullableString(reader, "body_plain_hash"),
                        SqliteValues.GetNullableString(reader, "body_html_hash"),
                        SqliteValues.GetNullableString(reader, "attachments_content_hash"));
                }
            }

            // The warning codes feed both the content facts here and the header facts below.
            content = MailContentFactsBuilder.FromParts(urls, attachments, warnings, ContentFingerprintColumns.FromColumns(columns));

            var ccAddresses = new List<string?>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Cc falls back to display_name when address is NULL, or empty after trim, which
                // is the same fallback applied to To recipients in C# above.
                command.CommandText = "SELECT coalesce(nullif(trim(address), ''), display_name) AS a FROM mail_recipients WHERE mail_id = $mail_id AND recipient_kind = 'Cc' ORDER BY ordinal;";
                SqliteValues.Add(command, "$mail_id", mailId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    ccAddresses.Add(SqliteValues.GetNullableString(reader, "a"));
                }
            }

            header = MailHeaderFactsBuilder.FromParts(replyTo, replyToNormalized, returnPath, returnPathNormalized, fromDisplayName, authenticationResults, ccAddresses, warnings);
        }

        // RoundtripKind keeps the offset written in the text; a NULL or unparsable value becomes a
        // null date instead of an error.
        DateTimeOffset? dateUtc = DateTimeOffset.TryParse(dateUtcText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
        return MailIdentityFacts.Create(rawSha256, messageId, dateUtc, fromAddress, subject, recipientAddresses, receivedHeaders, content, header);
    }

    /// <summary>
    /// Selects candidate ids in SQL, then loads the full stored facts of each, so the matcher sees
    /// every candidate in the same form. Ids come oldest saved first, then by id, and an id whose
    /// facts cannot be loaded is left out.
    /// </summary>
    private static List<KnownMailIdentity> LoadCandidates(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        MailIdentityFacts incoming,
        string? rawMessageId)
    {
        var ids = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Message-ID（山括弧付きの表記を含む）が一致する行と、DateUtcが同じ1秒の範囲に
            // 入る行だけを候補として読み込む。
            command.CommandText = """
SELECT m.mail_id FROM analyzed_mails m
WHERE ($mid1 IS NOT NULL AND m.message_id IN ($mid1, $mid2, $mid3))
   OR ($from IS NOT NULL AND m.mail_date_utc >= $from AND m.mail_date_utc < $to)
ORDER BY m.first_saved_at_utc, m.mail_id;
""";
            // Example: facts MessageId "a@b" with raw null binds "a@b", "<a@b>", "a@b". With both
            // null, $mid1 is NULL and only the date window can select rows.
            var messageId = incoming.MessageId;
            SqliteValues.Add(command, "$mid1", SqliteValues.Db(messageId ?? rawMessageId));
            SqliteValues.Add(command, "$mid2", SqliteValues.Db(messageId is null ? null : "<" + messageId + ">"));
            SqliteValues.Add(command, "$mid3", SqliteValues.Db(rawMessageId ?? messageId));
            if (incoming.DateUtcSeconds is { } seconds)
            {
                // DateUtcSeconds is taken as whole seconds since the Unix epoch. The window
                // is [from, from + 1s), for example …T10:15:30 up to …T10:15:31. The comparison is
                // on text, so it holds only while mail_date_utc starts with this same
                // yyyy-MM-ddTHH:mm:ss form; any longer suffix sorts after from and before to.
                var from = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
                SqliteValues.Add(command, "$from", from.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
                SqliteValues.Add(command, "$to", from.AddSeconds(1).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            }
            else
            {
                // Without a date, NULL bounds switch the date branch of the WHERE clause off.
                SqliteValues.Add(command, "$from", DBNull.Value);
                SqliteValues.Add(command, "$to", DBNull.Value);
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ids.Add(reader.GetString(0));
            }
        }

        // Facts are loaded after the reader above is disposed, one mail at a time, within the same
        // transaction.
        var result = new List<KnownMailIdentity>();
        foreach (var id in ids)
        {
            var facts = LoadStoredFacts(connection, transaction, id);
            if (facts is not null)
            {
                result.Add(new KnownMailIdentity(id, facts));
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps one source row per SHA and never moves it to another mail. If the row is absent, it is
    /// inserted with first and last seen set to now. If this mail owns it, path, name and last seen
    /// are refreshed and first_seen_at_utc is kept. If another mail owns it, the save aborts and
    /// the transaction is rolled back.
    /// </summary>
    private static void UpsertSource(SqliteConnection connection, SqliteTransaction transaction, string mailId, AnalyzedMailData mail, DateTimeOffset now)
    {
        var owner = ScalarString(connection, transaction, "SELECT mail_id FROM analyzed_mail_sources WHERE raw_file_sha256 = $sha;", ("$sha", mail.RawFileSha256));
        if (owner is null)
        {
            Execute(
                connection,
                transaction,
                """
INSERT INTO analyzed_mail_sources (mail_id, raw_file_sha256, source_file_path, source_file_name, first_seen_at_utc, last_seen_at_utc)
VALUES ($mail_id, $sha, $path, $name, $now, $now);
""",
                ("$mail_id", mailId),
                ("$sha", mail.RawFileSha256),
                ("$path", SqliteValues.Db(mail.SourceFilePath)),
                ("$name", SqliteValues.Db(mail.SourceFileName)),
                ("$now", SqliteValues.DbUtc(now)));
            return;
        }

        if (owner == mailId)
        {
            Execute(
                connection,
                transaction,
                """
UPDATE analyzed_mail_sources SET source_file_path = $path, source_file_name = $name, last_seen_at_utc = $now
WHERE raw_file_sha256 = $sha;
""",
                ("$sha", mail.RawFileSha256),
                ("$path", SqliteValues.Db(mail.SourceFilePath)),
                ("$name", SqliteValues.Db(mail.SourceFileName)),
                ("$now", SqliteValues.DbUtc(now)));
            return;
        }

        throw new InvalidOperationException(
            "このSHA-256は別のメールの原本として登録されています。誤ったメールに紐づけないため、保存を中止しました。");
    }

    /// <summary>
    /// Inserts or refreshes the single identity row of a mail. key_version is fixed at 1, and the
    /// key, received-headers hash and computed time are always replaced; the content-hash columns
    /// follow the merge rules in the SQL below.
    /// </summary>
    private static void UpsertIdentity(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string mailId,
        MailIdentityFacts facts,
        ContentFingerprint? fingerprint,
        DateTimeOffset now)
    {
        var columns = ContentFingerprintColumns.ToColumns(fingerprint);
        // In DO UPDATE, bare column names are the stored row's values. Example: stored version 2
        // with plain p, html h, att x; new version 2 with null plain and html and att y keeps p
        // and h and writes y. A null new version keeps all four columns. Any other version
        // overwrites all three hashes, nulls included. The two body hashes are always kept or
        // replaced together.
        Execute(
            connection,
            transaction,
            """
INSERT INTO analyzed_mail_identity (mail_id, key_version, identity_key, received_headers_hash, computed_at_utc,
    content_hash_version, body_plain_hash, body_html_hash, attachments_content_hash)
VALUES ($mail_id, $version, $key, $hash, $now, $cver, $plain, $html, $att)
ON CONFLICT(mail_id) DO UPDATE SET key_version = $version, identity_key = $key, received_headers_hash = $hash, computed_at_utc = $now,
    content_hash_version     = COALESCE($cver, content_hash_version),
    body_plain_hash          = CASE WHEN $cver IS NULL THEN body_plain_hash
                                    WHEN content_hash_version = $cver AND $plain IS NULL AND $html IS NULL THEN body_plain_hash
                                    ELSE $plain END,
    body_html_hash           = CASE WHEN $cver IS NULL THEN body_html_hash
                                    WHEN content_hash_version = $cver AND $plain IS NULL AND $html IS NULL THEN body_html_hash
                                    ELSE $html END,
    attachments_content_hash = CASE WHEN $cver IS NULL THEN attachments_content_hash
                                    WHEN content_hash_version = $cver AND $att IS NULL THEN attachments_content_hash
                                    ELSE $att END;
""",
            ("$mail_id", mailId),
            ("$version", 1),
            ("$key", SqliteValues.Db(facts.IdentityKey)),
            ("$hash", SqliteValues.Db(facts.ReceivedHeadersHash)),
            ("$now", SqliteValues.DbUtc(now)),
            ("$cver", SqliteValues.Db(columns.Version)),
            ("$plain", SqliteValues.Db(columns.BodyPlainHash)),
            ("$html", SqliteValues.Db(columns.BodyHtmlHash)),
            ("$att", SqliteValues.Db(columns.AttachmentsHash)));
    }

    /// <summary>
    /// Backfills the rows a mail needs before another SHA is linked to it. Its own SHA gets a
    /// source row copied from analyzed_mails, with first and last seen taken from the mail's saved
    /// times, and an identity row is built when none exists. Both steps write nothing when the rows
    /// already exist, so calling it again changes nothing.
    /// </summary>
    internal static void EnsureCanonicalRows(SqliteConnection connection, SqliteTransaction transaction, string mailId, DateTimeOffset now)
    {
        // NOT EXISTS tests the SHA rather than mail_id, so a SHA already owned by any mail is
        // never given a second source row.
        Execute(
            connection,
            transaction,
            """
INSERT INTO analyzed_mail_sources (mail_id, raw_file_sha256, source_file_path, source_file_name, first_seen_at_utc, last_seen_at_utc)
SELECT m.mail_id, m.raw_file_sha256, m.source_file_path, m.source_file_name, m.first_saved_at_utc, m.last_saved_at_utc
FROM analyzed_mails m
WHERE m.mail_id = $mail_id AND NOT EXISTS (SELECT 1 FROM analyzed_mail_sources s WHERE s.raw_file_sha256 = m.raw_file_sha256);
""",
            ("$mail_id", mailId));
        if (ScalarString(connection, transaction, "SELECT mail_id FROM analyzed_mail_identity WHERE mail_id = $mail_id;", ("$mail_id", mailId)) is null)
        {
            // Only the identity key and received-headers hash come from stored rows here; no
            // fingerprint is passed to UpsertIdentity.
            var facts = LoadStoredFacts(connection, transaction, mailId, includeContent: false);
            if (facts is not null)
            {
                UpsertIdentity(connection, transaction, mailId, facts, null, now);
            }
        }
    }

    /// <summary>
    /// Looks in analyzed_mails only and returns null when no mail has this raw file.
    /// </summary>
    private static string? FindMailIdBySha256(SqliteConnection connection, SqliteTransaction? transaction, string sha256)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT mail_id FROM analyzed_mails WHERE raw_file_sha256 = $sha;";
        SqliteValues.Add(command, "$sha", sha256);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Writes a new mail row with first and last saved times both set to now. raw_file_sha256 is
    /// bound here because AddMailParameters does not bind it and UpdateMail never changes it.
    /// </summary>
    private static void InsertMail(SqliteConnection connection, SqliteTransaction transaction, string mailId, AnalyzedMailData mail, DateTimeOffset now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO analyzed_mails (
    mail_id, raw_file_sha256, source_format, source_file_name, source_file_path,
    message_id, mail_date, mail_date_utc,
    from_address, from_address_normalized, from_display_name, from_display_name_normalized, from_domain,
    reply_to, reply_to_normalized, reply_to_domain,
    return_path, return_path_normalized, return_path_domain,
    subject, subject_normalized, text_body_length, html_body_exists,
    authentication_results, spf_result, dkim_result, dmarc_result,
    spf_mail_from_domain, dkim_signature_domain, dmarc_header_from_domain,
    x_mailer, x_mailer_normalized, user_agent, user_agent_normalized, first_saved_at_utc, last_saved_at_utc)
VALUES (
    $mail_id, $sha, $source_format, $source_file_name, $source_file_path,
    $message_id, $mail_date, $mail_date_utc,
    $from_address, $from_address_normalized, $from_display_name, $from_display_name_normalized, $from_domain,
    $reply_to, $reply_to_normalized, $reply_to_domain,
    $return_path, $return_path_normalized, $return_path_domain,
    $subject, $subject_normalized, $text_body_length, $html_body_exists,
    $authentication_results, $spf_result, $dkim_result, $dmarc_result,
    $spf_mail_from_domain, $dkim_signature_domain, $dmarc_header_from_domain,
    $x_mailer, $x_mailer_normalized, $user_agent, $user_agent_normalized, $now, $now);
""";
        SqliteValues.Add(command, "$sha", mail.RawFileSha256);
        AddMailParameters(command, mailId, mail, now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the columns listed in MailColumnAssignments; a mail_id with no row changes
    /// nothing and raises no error.
    /// </summary>
    private static void UpdateMail(SqliteConnection connection, SqliteTransaction transaction, string mailId, AnalyzedMailData mail, DateTimeOffset now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE analyzed_mails SET " + MailColumnAssignments + " WHERE mail_id = $mail_id;";
        AddMailParameters(command, mailId, mail, now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the parameters shared by InsertMail and UpdateMail, so the SQL of both must use these
    /// names. MailDate is bound twice: as given for mail_date, and through DbUtc for mail_date_utc.
    /// </summary>
    private static void AddMailParameters(SqliteCommand command, string mailId, AnalyzedMailData m, DateTimeOffset now)
    {
        SqliteValues.Add(command, "$mail_id", mailId);
        SqliteValues.Add(command, "$source_format", m.SourceFormat);
        SqliteValues.Add(command, "$source_file_name", SqliteValues.Db(m.SourceFileName));
        SqliteValues.Add(command, "$source_file_path", SqliteValues.Db(m.SourceFilePath));
        SqliteValues.Add(command, "$message_id", SqliteValues.Db(m.MessageId));
        SqliteValues.Add(command, "$mail_date", SqliteValues.Db(m.MailDate));
        SqliteValues.Add(command, "$mail_date_utc", SqliteValues.DbUtc(m.MailDate));
        SqliteValues.Add(command, "$from_address", SqliteValues.Db(m.FromAddress));
        SqliteValues.Add(command, "$from_address_normalized", SqliteValues.Db(m.FromAddressNormalized));
        SqliteValues.Add(command, "$from_display_name", SqliteValues.Db(m.FromDisplayName));
        SqliteValues.Add(command, "$from_display_name_normalized", SqliteValues.Db(m.FromDisplayNameNormalized));
        SqliteValues.Add(command, "$from_domain", SqliteValues.Db(m.FromDomain));
        SqliteValues.Add(command, "$reply_to", SqliteValues.Db(m.ReplyTo));
        SqliteValues.Add(command, "$reply_to_normalized", SqliteValues.Db(m.ReplyToNormalized));
        SqliteValues.Add(command, "$reply_to_domain", SqliteValues.Db(m.ReplyToDomain));
        SqliteValues.Add(command, "$return_path", SqliteValues.Db(m.ReturnPath));
        SqliteValues.Add(command, "$return_path_normalized", SqliteValues.Db(m.ReturnPathNormalized));
        SqliteValues.Add(command, "$return_path_domain", SqliteValues.Db(m.ReturnPathDomain));
        SqliteValues.Add(command, "$subject", SqliteValues.Db(m.Subject));
        SqliteValues.Add(command, "$subject_normalized", SqliteValues.Db(m.SubjectNormalized));
        SqliteValues.Add(command, "$text_body_length", SqliteValues.Db(m.TextBodyLength));
        SqliteValues.Add(command, "$html_body_exists", SqliteValues.Db(m.HtmlBodyExists));
        SqliteValues.Add(command, "$authentication_results", SqliteValues.Db(m.AuthenticationResults));
        SqliteValues.Add(command, "$spf_result", SqliteValues.Db(m.SpfResult));
        SqliteValues.Add(command, "$dkim_result", SqliteValues.Db(m.DkimResult));
        SqliteValues.Add(command, "$dmarc_result", SqliteValues.Db(m.DmarcResult));
        SqliteValues.Add(command, "$spf_mail_from_domain", SqliteValues.Db(m.SpfMailFromDomain));
        SqliteValues.Add(command, "$dkim_signature_domain", SqliteValues.Db(m.DkimSignatureDomain));
        SqliteValues.Add(command, "$dmarc_header_from_domain", SqliteValues.Db(m.DmarcHeaderFromDomain));
        SqliteValues.Add(command, "$x_mailer", SqliteValues.Db(m.XMailer));
        SqliteValues.Add(command, "$x_mailer_normalized", SqliteValues.Db(m.XMailerNormalized));
        SqliteValues.Add(command, "$user_agent", SqliteValues.Db(m.UserAgent));
        SqliteValues.Add(command, "$user_agent_normalized", SqliteValues.Db(m.UserAgentNormalized));
        SqliteValues.Add(command, "$now", SqliteValues.DbUtc(now));
    }

    /// <summary>
    /// Writes every child list with a zero-based ordinal that keeps its input order, so LoadMail
    /// and LoadStoredFacts read the lists back in the same order.
    /// </summary>
    private static void InsertMailChildren(SqliteConnection connection, SqliteTransaction transaction, string mailId, AnalyzedMailData mail)
    {
        // Recipient ordinals count per kind. Example: To a, Cc b, To c get To 0, Cc 0, To 1.
        var recipientOrdinals = new Dictionary<MailRecipientKind, int>();
        foreach (var recipient in mail.Recipients)
        {
            var ordinal = recipientOrdinals.GetValueOrDefault(recipient.Kind);
            recipientOrdinals[recipient.Kind] = ordinal + 1;
            Execute(
                connection,
                transaction,
                """
INSERT INTO mail_recipients (mail_id, recipient_kind, ordinal, display_name, address, address_normalized)
VALUES ($mail_id, $kind, $ordinal, $display_name, $address, $address_normalized);
""",
                ("$mail_id", mailId),
                ("$kind", SqliteValues.DbEnum(recipient.Kind)),
                ("$ordinal", ordinal),
                ("$display_name", SqliteValues.Db(recipient.DisplayName)),
                ("$address", SqliteValues.Db(recipient.Address)),
                ("$address_normalized", SqliteValues.Db(recipient.AddressNormalized)));
        }

        // header_index is the position in ReceivedHeaders; LoadStoredFacts and LoadMail both sort
        // by it.
        for (var i = 0; i < mail.ReceivedHeaders.Count; i++)
        {
            Execute(
                connection,
                transaction,
                "INSERT INTO mail_received_headers (mail_id, header_index, raw_value) VALUES ($mail_id, $index, $value);",
                ("$mail_id", mailId),
                ("$index", i),
                ("$value", mail.ReceivedHeaders[i]));
        }

        // ReceivedHeaderIndex is stored as given and is not checked against the header rows
        // written above.
        for (var i = 0; i < mail.SourceIpCandidates.Count; i++)
        {
            var ip = mail.SourceIpCandidates[i];
            Execute(
                connection,
                transaction,
                """
INSERT INTO mail_source_ip_candidates (mail_id, ordinal, ip_address, received_header_index, source_header_excerpt, ip_address_normalized)
VALUES ($mail_id, $ordinal, $ip, $header_index, $excerpt, $ip_normalized);
""",
                ("$mail_id", mailId),
                ("$ordinal", i),
                ("$ip", ip.IpAddress),
                ("$header_index", ip.ReceivedHeaderIndex),
                ("$excerpt", ip.SourceHeaderExcerpt),
                ("$ip_normalized", SqliteValues.Db(ip.IpAddressNormalized)));
        }

        for (var i = 0; i < mail.Urls.Count; i++)
        {
            var url = mail.Urls[i];
            Execute(
                connection,
                transaction,
                """
INSERT INTO mail_urls (mail_id, ordinal, raw_url, host, normalized_url, registrable_domain, path_pattern)
VALUES ($mail_id, $ordinal, $raw_url, $host, $normalized_url, $registrable_domain, $path_pattern);
""",
                ("$mail_id", mailId),
                ("$ordinal", i),
                ("$raw_url", url.RawUrl),
                ("$host", SqliteValues.Db(url.Host)),
                ("$normalized_url", SqliteValues.Db(url.NormalizedUrl)),
                ("$registrable_domain", SqliteValues.Db(url.RegistrableDomain)),
                ("$path_pattern", SqliteValues.Db(url.PathPattern)));
        }

        for (var i = 0; i < mail.Attachments.Count; i++)
        {
            var attachment = mail.Attachments[i];
            Execute(
                connection,
                transaction,
                """
INSERT INTO mail_attachments (mail_id, ordinal, file_name, content_type, size_bytes, content_disposition, sha256)
VALUES ($mail_id, $ordinal, $file_name, $content_type, $size_bytes, $content_disposition, $sha256);
""",
                ("$mail_id", mailId),
                ("$ordinal", i),
                ("$file_name", SqliteValues.Db(attachment.FileName)),
                ("$content_type", SqliteValues.Db(attachment.ContentType)),
                ("$size_bytes", SqliteValues.Db(attachment.SizeBytes)),
                ("$content_disposition", SqliteValues.Db(attachment.ContentDisposition)),
                ("$sha256", SqliteValues.Db(attachment.Sha256)));
        }

        for (var i = 0; i < mail.ParseWarnings.Count; i++)
        {
            var warning = mail.ParseWarnings[i];
            Execute(
                connection,
                transaction,
                """
INSERT INTO mail_parse_warnings (mail_id, ordinal, code, severity, field, message, indicates_incomplete_analysis)
VALUES ($mail_id, $ordinal, $code, $severity, $field, $message, $incomplete);
""",
                ("$mail_id", mailId),
                ("$ordinal", i),
                ("$code", warning.Code),
                ("$severity", warning.Severity),
                ("$field", SqliteValues.Db(warning.Field)),
                ("$message", warning.Message),
                ("$incomplete", SqliteValues.Db(warning.IndicatesIncompleteAnalysis)));
        }
    }

    /// <summary>
    /// Inserts the analysis row and then its child rows. RETURNING hands back the generated
    /// analysis_id, which keys every risk score and finding row.
    /// </summary>
    private static void InsertAnalysis(SqliteConnection connection, SqliteTransaction transaction, string mailId, AnalyzedMailAnalysis a)
    {
        long analysisId;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO mail_analyses (
    mail_id, rule_set_version, analyzed_at_utc, analysis_status, attention_level,
    primary_classification, target, recommended_action, risk_score_total)
VALUES ($mail_id, $version, $analyzed_at, $status, $attention, $classification, $target, $action, $risk_total)
RETURNING analysis_id;
""";
            SqliteValues.Add(command, "$mail_id", mailId);
            SqliteValues.Add(command, "$version", a.RuleSetVersion);
            SqliteValues.Add(command, "$analyzed_at", SqliteValues.DbUtc(a.AnalyzedAtUtc));
            SqliteValues.Add(command, "$status", SqliteValues.DbEnum(a.AnalysisStatus));
            SqliteValues.Add(command, "$attention", SqliteValues.DbEnum(a.AttentionLevel));
            SqliteValues.Add(command, "$classification", SqliteValues.DbEnum(a.PrimaryClassification));
            SqliteValues.Add(command, "$target", SqliteValues.Db(a.Target));
            SqliteValues.Add(command, "$action", SqliteValues.Db(a.RecommendedAction));
            SqliteValues.Add(command, "$risk_total", SqliteValues.Db(a.RiskScoreTotal));
            // ExecuteScalar returns the RETURNING value as an object, and Convert turns it into a
            // long.
            analysisId = Convert.ToInt64(command.ExecuteScalar());
        }

        // One row per dictionary entry. The insert order follows dictionary enumeration, and
        // LoadMail reads these rows back into a dictionary, so order is not kept.
        foreach (var (category, points) in a.RiskScoreCategories)
        {
            Execute(
                connection,
                transaction,
                "INSERT INTO analysis_risk_scores (analysis_id, risk_category, points) VALUES ($analysis_id, $category, $points);",
                ("$analysis_id", analysisId),
                ("$category", SqliteValues.DbEnum(category)),
                ("$points", points));
        }

        // The finding ordinal is its list index, so LoadMail restores the list order.
        for (var i = 0; i < a.Findings.Count; i++)
        {
            var f = a.Findings[i];
            Execute(
                connection,
                transaction,
                """
INSERT INTO analysis_findings (
    analysis_id, ordinal, rule_id, severity, finding_category, rule_category,
    title, description, evidence, impact_group, score_category, score_points, target_name)
VALUES ($analysis_id, $ordinal, $rule_id, $severity, $finding_category, $rule_category,
    $title, $description, $evidence, $impact_group, $score_category, $score_points, $target_name);
""",
                ("$analysis_id", analysisId),
                ("$ordinal", i),
                ("$rule_id", SqliteValues.Db(f.RuleId)),
                ("$severity", SqliteValues.DbEnum(f.Severity)),
                ("$finding_category", SqliteValues.DbEnum(f.FindingCategory)),
                ("$rule_category", SqliteValues.Db(f.RuleCategory)),
                ("$title", SqliteValues.Db(f.Title)),
                ("$description", SqliteValues.Db(f.Description)),
                ("$evidence", SqliteValues.Db(f.Evidence)),
                ("$impact_group", SqliteValues.Db(f.ImpactGroup)),
                ("$score_category", SqliteValues.DbEnum(f.ScoreCategory)),
                ("$score_points", f.ScorePoints),
                ("$target_name", SqliteValues.Db(f.TargetName)));
        }
    }

    /// <summary>
    /// Shared helper for statements with no result set. It returns the affected row count, which
    /// the callers in this class do not use.
    /// </summary>
    private static int Execute(SqliteConnection connection, SqliteTransaction transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            SqliteValues.Add(command, name, value);
        }

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds a stored mail with all its child lists and every analysis, or returns null when the
    /// mail row is missing. The reads run outside any transaction, each through its own command.
    /// </summary>
    private static AnalyzedMailRecord? LoadMail(SqliteConnection connection, string mailId)
    {
        AnalyzedMailData mail;
        DateTimeOffset firstSavedAtUtc;
        DateTimeOffset lastSavedAtUtc;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT * FROM analyzed_mails WHERE mail_id = $mail_id;";
            SqliteValues.Add(command, "$mail_id", mailId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            firstSavedAtUtc = SqliteValues.GetDateTimeOffset(reader, "first_saved_at_utc");
            lastSavedAtUtc = SqliteValues.GetDateTimeOffset(reader, "last_saved_at_utc");
            // The checked casts below throw OverflowException instead of wrapping when a stored
            // integer is outside int range.
            mail = new AnalyzedMailData
            {
                RawFileSha256 = SqliteValues.GetRequiredString(reader, "raw_file_sha256"),
                SourceFormat = SqliteValues.GetRequiredString(reader, "source_format"),
                SourceFileName = SqliteValues.GetNullableString(reader, "source_file_name"),
                SourceFilePath = SqliteValues.GetNullableString(reader, "source_file_path"),
                MessageId = SqliteValues.GetNullableString(reader, "message_id"),
                MailDate = SqliteValues.GetNullableDateTimeOffset(reader, "mail_date"),
                FromAddress = SqliteValues.GetNullableString(reader, "from_address"),
                FromAddressNormalized = SqliteValues.GetNullableString(reader, "from_address_normalized"),
                FromDisplayName = SqliteValues.GetNullableString(reader, "from_display_name"),
                FromDisplayNameNormalized = SqliteValues.GetNullableString(reader, "from_display_name_normalized"),
                FromDomain = SqliteValues.GetNullableString(reader, "from_domain"),
                ReplyTo = SqliteValues.GetNullableString(reader, "reply_to"),
                ReplyToNormalized = SqliteValues.GetNullableString(reader, "reply_to_normalized"),
                ReplyToDomain = SqliteValues.GetNullableString(reader, "reply_to_domain"),
                ReturnPath = SqliteValues.GetNullableString(reader, "return_path"),
                ReturnPathNormalized = SqliteValues.GetNullableString(reader, "return_path_normalized"),
                ReturnPathDomain = SqliteValues.GetNullableString(reader, "return_path_domain"),
                Subject = SqliteValues.GetNullableString(reader, "subject"),
                SubjectNormalized = SqliteValues.GetNullableString(reader, "subject_normalized"),
                TextBodyLength = SqliteValues.GetNullableInt64(reader, "text_body_length") is { } textBodyLength ? checked((int)textBodyLength) : null,
                HtmlBodyExists = SqliteValues.GetBoolean(reader, "html_body_exists"),
                AuthenticationResults = SqliteValues.GetNullableString(reader, "authentication_results"),
                SpfResult = SqliteValues.GetNullableString(reader, "spf_result"),
                DkimResult = SqliteValues.GetNullableString(reader, "dkim_result"),
                DmarcResult = SqliteValues.GetNullableString(reader, "dmarc_result"),
                SpfMailFromDomain = SqliteValues.GetNullableString(reader, "spf_mail_from_domain"),
                DkimSignatureDomain = SqliteValues.GetNullableString(reader, "dkim_signature_domain"),
                DmarcHeaderFromDomain = SqliteValues.GetNullableString(reader, "dmarc_header_from_domain"),
                XMailer = SqliteValues.GetNullableString(reader, "x_mailer"),
                XMailerNormalized = SqliteValues.GetNullableString(reader, "x_mailer_normalized"),
                UserAgent = SqliteValues.GetNullableString(reader, "user_agent"),
                UserAgentNormalized = SqliteValues.GetNullableString(reader, "user_agent_normalized"),
            };
        }

        // Child lists are filled after the mail-row reader is closed. Recipients come To first,
        // then every other kind by ordinal alone. Because ordinals count per kind, other kinds
        // interleave: Cc 0 and Bcc 0 both come before Cc 1.
        mail = mail with
        {
            Recipients = Query(connection, "SELECT * FROM mail_recipients WHERE mail_id = $id ORDER BY CASE recipient_kind WHEN 'To' THEN 0 ELSE 1 END, ordinal;", mailId, r => new StoredMailRecipient(
                SqliteValues.GetEnum<MailRecipientKind>(r, "recipient_kind"),
                SqliteValues.GetNullableString(r, "display_name"),
                SqliteValues.GetNullableString(r, "address"),
                SqliteValues.GetNullableString(r, "address_normalized"))),
            ReceivedHeaders = Query(connection, "SELECT raw_value FROM mail_received_headers WHERE mail_id = $id ORDER BY header_index;", mailId, r => SqliteValues.GetRequiredString(r, "raw_value")),
            SourceIpCandidates = Query(connection, "SELECT * FROM mail_source_ip_candidates WHERE mail_id = $id ORDER BY ordinal;", mailId, r => new StoredSourceIpCandidate(
                SqliteValues.GetRequiredString(r, "ip_address"),
                checked((int)SqliteValues.GetRequiredInt64(r, "received_header_index")),
                SqliteValues.GetRequiredString(r, "source_header_excerpt"),
                SqliteValues.GetNullableString(r, "ip_address_normalized"))),
            Urls = Query(connection, "SELECT * FROM mail_urls WHERE mail_id = $id ORDER BY ordinal;", mailId, r => new StoredMailUrl(
                SqliteValues.GetRequiredString(r, "raw_url"),
                SqliteValues.GetNullableString(r, "host"),
                SqliteValues.GetNullableString(r, "normalized_url"),
                SqliteValues.GetNullableString(r, "registrable_domain"),
                SqliteValues.GetNullableString(r, "path_pattern"))),
            Attachments = Query(connection, "SELECT * FROM mail_attachments WHERE mail_id = $id ORDER BY ordinal;", mailId, r => new StoredMailAttachment(
                SqliteValues.GetNullableString(r, "file_name"),
                SqliteValues.GetNullableString(r, "content_type"),
                SqliteValues.GetNullableInt64(r, "size_bytes"),
                SqliteValues.GetNullableString(r, "content_disposition"),
                SqliteValues.GetNullableString(r, "sha256"))),
            ParseWarnings = Query(connection, "SELECT * FROM mail_parse_warnings WHERE mail_id = $id ORDER BY ordinal;", mailId, r => new StoredParseWarning(
                SqliteValues.GetRequiredString(r, "code"),
                SqliteValues.GetRequiredString(r, "severity"),
                SqliteValues.GetNullableString(r, "field"),
                SqliteValues.GetRequiredString(r, "message"),
                SqliteValues.GetBoolean(r, "indicates_incomplete_analysis"))),
        };

        // Analyses are read oldest first, then by id. Each is first built with empty scores and
        // findings, then the Select fills both with two queries per analysis keyed by analysis_id.
        // A repeated risk_category within one analysis makes ToDictionary throw ArgumentException.
        // ToList runs the lazy Select while the connection is still open.
        var analyses = Query(connection, "SELECT * FROM mail_analyses WHERE mail_id = $id ORDER BY analyzed_at_utc, analysis_id;", mailId, r =>
        {
            var analysisId = SqliteValues.GetRequiredInt64(r, "analysis_id");
            var version = SqliteValues.GetRequiredString(r, "rule_set_version");
            var analyzedAt = SqliteValues.GetDateTimeOffset(r, "analyzed_at_utc");
            var analysisStatus = SqliteValues.GetEnum<MailAnalysisStatus>(r, "analysis_status");
            var attentionLevel = SqliteValues.GetEnum<AttentionLevel>(r, "attention_level");
            var primaryClassification = SqliteValues.GetEnum<PrimaryClassification>(r, "primary_classification");
            var target = SqliteValues.GetNullableString(r, "target");
            var recommendedAction = SqliteValues.GetNullableString(r, "recommended_action");
            var riskScoreTotal = SqliteValues.GetNullableInt64(r, "risk_score_total") is { } v ? checked((int)v) : (int?)null;
            return (analysisId, Analysis: new AnalyzedMailAnalysis(version, analyzedAt, analysisStatus, attentionLevel, primaryClassification, target, recommendedAction, riskScoreTotal, new Dictionary<RiskCategory, int>(), Array.Empty<StoredFinding>()));
        }).Select(h => h.Analysis with
        {
            RiskScoreCategories = Query(connection, "SELECT * FROM analysis_risk_scores WHERE analysis_id = $id;", h.analysisId, r => (
                    Category: SqliteValues.GetEnum<RiskCategory>(r, "risk_category"),
                    Points: checked((int)SqliteValues.GetRequiredInt64(r, "points"))))
                .ToDictionary(x => x.Category, x => x.Points),
            Findings = Query(connection, "SELECT * FROM analysis_findings WHERE analysis_id = $id ORDER BY ordinal;", h.analysisId, r => new StoredFinding(
                SqliteValues.GetRequiredString(r, "rule_id"),
                SqliteValues.GetEnum<FindingSeverity>(r, "severity"),
                SqliteValues.GetEnum<FindingCategory>(r, "finding_category"),
                SqliteValues.GetRequiredString(r, "rule_category"),
                SqliteValues.GetRequiredString(r, "title"),
                SqliteValues.GetRequiredString(r, "description"),
                SqliteValues.GetRequiredString(r, "evidence"),
                SqliteValues.GetNullableString(r, "impact_group"),
                SqliteValues.GetNullableEnum<RiskCategory>(r, "score_category"),
                checked((int)SqliteValues.GetRequiredInt64(r, "score_points")),
                SqliteValues.GetNullableString(r, "target_name"))),
        }).ToList();

        // Both saved times come from the mail row, not from the analyses.
        return new AnalyzedMailRecord(mailId, firstSavedAtUtc, lastSavedAtUtc, mail, analyses);
    }

    /// <summary>
    /// Runs a query bound to a single $id, which is a mail id string or an analysis id, and maps
    /// each row in read order. No transaction is set on the command; LoadMail is its only caller.
    /// </summary>
    private static List<T> Query<T>(SqliteConnection connection, string sql, object id, Func<SqliteDataReader, T> map)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        SqliteValues.Add(command, "$id", id);
        var result = new List<T>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(map(reader));
        }

        return result;
    }
}
