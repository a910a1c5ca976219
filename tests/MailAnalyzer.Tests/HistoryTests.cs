using MailAnalyzer.Core.Campaigns;
using MailAnalyzer.Core.Campaigns.Relation;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Storage;
using MailAnalyzer.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace MailAnalyzer.Tests;

public class HistoryTests
{
    private static (SqliteAnalysisDatabase Db, SqliteAnalyzedMailRepository Repo) Open(TestMail mail)
    {
        var db = new SqliteAnalysisDatabase(new SqliteStorageOptions(Path.Combine(mail.Dir, "db", "MailAnalyzer.db")));
        return (db, new SqliteAnalyzedMailRepository(db));
    }

    private static long Count(SqliteAnalysisDatabase db, string sql)
    {
        using var connection = db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar();
    }

    [Fact]
    public void RecordBatch_saves_new_mails_and_attaches_duplicates()
    {
        using var mail = new TestMail();
        var (db, repo) = Open(mail);
        var recorder = new AnalysisHistoryRecorder(repo);
        var first = mail.Write("a.eml", TestMail.Headers(extra: "Cc: boss@corp.example\nReceived: from a.example by mx.corp.example; Mon, 14 Dec 2026 09:00:05 +0900"),
            "請求書をご確認ください https://files.example/doc");
        // The same mail in another file: the body is sent base64-encoded instead of as 8-bit text.
        var copy = Path.Combine(mail.Dir, "a-copy.eml");
        var raw = File.ReadAllText(first);
        var split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        File.WriteAllText(copy, raw.Substring(0, split).Replace("Transfer-Encoding: 8bit", "Transfer-Encoding: base64") + "\r\n\r\n"
            + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw.Substring(split + 4))) + "\r\n");
        var other = mail.Write("b.eml", TestMail.Headers(subject: "別件", messageId: "<m9@mail.example>"));

        var batch = TestMail.Service().AnalyzeBatch(new[] { first, copy, other, Path.Combine(mail.Dir, "none.eml") });
        var summary = recorder.RecordBatch(batch);

        Assert.Equal(3, summary.SavedCount);
        Assert.Equal(1, summary.NotEligibleCount);
        Assert.Equal(AnalyzedMailSaveKind.NewMail, summary.Items[0].SaveResult.Kind);
        Assert.Equal(summary.Items[0].SaveResult.MailId, summary.Items[1].SaveResult.MailId);
        Assert.NotEqual(summary.Items[0].SaveResult.MailId, summary.Items[2].SaveResult.MailId);
        Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM analyzed_mails"));
        Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM analyzed_mail_sources"));
        Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM mail_recipients WHERE mail_id = '" + summary.Items[0].SaveResult.MailId + "'"));
        Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM mail_urls"));
        Assert.True(Count(db, "SELECT COUNT(*) FROM analysis_findings") > 0);
        Assert.True(Count(db, "SELECT COUNT(*) FROM analysis_risk_scores") > 0);

        // The same file again updates the record and replaces its analysis without leaving rows behind.
        var findings = Count(db, "SELECT COUNT(*) FROM analysis_findings");
        var again = recorder.Record(TestMail.Service().Analyze(first));
        Assert.Equal(AnalyzedMailSaveKind.AnalysisReplaced, again.SaveResult.Kind);
        Assert.Equal(findings, Count(db, "SELECT COUNT(*) FROM analysis_findings"));
        Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM mail_analyses"));

        // A new rule-set version adds an analysis.
        var newer = TestMail.Service().Analyze(first);
        var changed = MailAnalysisOutcome.Success(newer.Result with { RuleSetVersion = "next" });
        Assert.Equal(AnalyzedMailSaveKind.AnalysisAdded, recorder.Record(changed).SaveResult.Kind);
        Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM mail_analyses"));
    }

    [Fact]
    public void Opening_repairs_missing_source_and_identity_rows()
    {
        using var mail = new TestMail();
        var (db, repo) = Open(mail);
        var id = new AnalysisHistoryRecorder(repo).Record(TestMail.Service().Analyze(mail.Write("a.eml", TestMail.Headers()))).SaveResult.MailId;
        using (var connection = db.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM analyzed_mail_sources; DELETE FROM analyzed_mail_identity;";
            command.ExecuteNonQuery();
        }

        var reopened = new SqliteAnalysisDatabase(new SqliteStorageOptions(db.DatabasePath));
        Assert.Equal(1, Count(reopened, "SELECT COUNT(*) FROM analyzed_mail_sources WHERE mail_id = '" + id + "'"));
        Assert.Equal(1, Count(reopened, "SELECT COUNT(*) FROM analyzed_mail_identity WHERE mail_id = '" + id + "'"));
    }

    [Fact]
    public void Past_mails_sharing_features_are_found_and_related()
    {
        using var mail = new TestMail();
        var (db, repo) = Open(mail);
        var recorder = new AnalysisHistoryRecorder(repo);
        string Save(string name, string from, string messageId, string date) =>
            recorder.Record(TestMail.Service().Analyze(mail.Write(name,
                TestMail.Headers(from: from, subject: "【重要】お支払い情報の更新", messageId: messageId, date: date,
                    extra: "Reply-To: pay@collect.example\nReceived: from out.bad.example (out.bad.example [203.0.113.7]) by mx.corp.example; " + date),
                "お支払い情報を更新してください https://pay.bad.example/update"))).SaveResult.MailId;
        var older = Save("old.eml", "Card <info@bad.example>", "<p1@bad.example>", "Mon, 14 Dec 2026 08:00:00 +0900");
        Save("unrelated.eml", "Friend <friend@other.example>", "<u1@other.example>", "Mon, 14 Dec 2026 08:30:00 +0900");
        var current = Save("new.eml", "Card <info@bad.example>", "<p2@bad.example>", "Mon, 14 Dec 2026 09:00:00 +0900");

        var finder = new CampaignCandidateFinder(repo, new SqliteCampaignCandidateRepository(db), null, repo);
        var search = finder.Search(current);
        Assert.Equal(CampaignCandidateSearchStatus.Completed, search.Status);
        var candidate = Assert.Single(search.Candidates, c => c.CandidateMailId == older);
        Assert.Contains(candidate.Evidence, e => e.Type == CampaignEvidenceType.SubjectNormalized);
        Assert.Contains(candidate.Evidence, e => e.Type == CampaignEvidenceType.ReplyToAddress);
        Assert.Contains(candidate.Evidence, e => e.Type == CampaignEvidenceType.UrlHost);

        var relations = new CampaignRelationCoordinator(repo, new CampaignRelationEvaluator()).EvaluateCandidates(search);
        var relation = relations.Find(older).Result;
        Assert.Equal(RelationLevel.High, relation.Level);
        Assert.NotNull(relation.MatchedRuleName);
        Assert.NotEmpty(relation.StrengtheningEvidence);
    }

    [Fact]
    public void A_receiving_server_address_inside_a_sender_address_is_not_a_shared_source()
    {
        using var mail = new TestMail();
        var (db, repo) = Open(mail);
        var recorder = new AnalysisHistoryRecorder(repo);
        string Save(string name, string ip) => recorder.Record(TestMail.Service().Analyze(mail.Write(name + ".eml",
            TestMail.Headers(from: $"{name} <info@{name}.example>", subject: name, messageId: $"<{name}@x.example>",
                extra: $"Received: from {name}.example ([{ip}]) by mx.corp.example ([192.0.2.1])")))).SaveResult.MailId;
        Save("a", "192.0.2.10");
        var b = Save("b", "192.0.2.11");

        var search = new CampaignCandidateFinder(repo, new SqliteCampaignCandidateRepository(db), null, repo).Search(b);
        Assert.DoesNotContain(search.Candidates, c => c.Evidence.Any(e => e.Type == CampaignEvidenceType.ObservedSourceIpCandidate));
    }

    [Fact]
    public void Shared_asset_links_alone_give_only_the_shared_asset_level()
    {
        using var mail = new TestMail();
        var (db, repo) = Open(mail);
        var recorder = new AnalysisHistoryRecorder(repo);
        string Save(string name, string from, string subject, string body) =>
            recorder.Record(TestMail.Service().Analyze(mail.Write(name, TestMail.Headers(from: from, subject: subject, messageId: "<" + name + "@x.example>"), body)))
                .SaveResult.MailId;
        var a = Save("a.eml", "A <a@one.example>", "ご案内", "ロゴ https://cdn.example/logo.png");
        var b = Save("b.eml", "B <b@two.example>", "お知らせ", "画像 https://cdn.example/banner.png");
        var c = Save("c.eml", "C <c@three.example>", "連絡", "本文のみ");
        var policy = new CampaignRelationPolicy { KnownUrlHosts = [new KnownUrlHost("cdn.example", UrlHostRole.CdnOrStatic)] };
        var evaluator = new CampaignRelationEvaluator(policy);

        var search = new CampaignCandidateFinder(repo, new SqliteCampaignCandidateRepository(db), null, repo).Search(b);
        var relation = new CampaignRelationCoordinator(repo, evaluator).EvaluateCandidates(search).Find(a).Result;
        Assert.Equal(RelationLevel.Low, relation.Level);
        Assert.Equal("LOW_SHARED_ASSETS_ONLY", relation.MatchedRuleName);

        var unrelated = evaluator.Evaluate(repo.GetByMailId(b), repo.GetByMailId(c), Array.Empty<CampaignMatchEvidence>());
        Assert.Equal(RelationLevel.InsufficientEvidence, unrelated.Level);
        Assert.Null(unrelated.MatchedRuleName);
    }
}
