/*
 * Covers the presentation pieces of the window without opening one: results-list sorting, status
 * ordering, the past-mail candidate tab built from a SQLite history, and the verification
 * command-line option with the paths derived from it. The candidate test runs the whole chain in
 * order: analyze and record two mails, search candidates for the newer saved mail, evaluate
 * relations, then format the tab title and details.
 */
using MailAnalyzer.App.WinForms;
using MailAnalyzer.App.WinForms.Presentation;
using MailAnalyzer.App.WinForms.Terms;
using MailAnalyzer.Core.Campaigns;
using MailAnalyzer.Core.Campaigns.Relation;
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Storage;
using MailAnalyzer.Storage.Sqlite;

namespace MailAnalyzer.Tests;

public class WindowTests
{
    [Fact]
    public void Sorting_by_a_column_toggles_its_direction_and_keeps_missing_values_last()
    {
        using var mail = new TestMail();
        // Source indices: 0 is at 10:00, 1 has no Date header, and 2 is at 08:00. DateHeaderOnly
        // takes times from the Date header alone, so mail 1 has no received time.
        var batch = TestMail.Service().AnalyzeBatch(new[]
        {
            mail.Write("b.eml", TestMail.Headers(subject: "b", date: "Mon, 14 Dec 2026 10:00:00 +0900")),
            mail.Write("none.eml", TestMail.Headers(subject: "n", messageId: "<n@x.example>", date: null)),
            mail.Write("a.eml", TestMail.Headers(subject: "a", messageId: "<a@x.example>", date: "Mon, 14 Dec 2026 08:00:00 +0900")),
        });
        var list = new AnalysisResultListView();
        list.SetRows(AnalysisResultListPresenter.CreateRows(batch.Items, MailTimestampResolver.DateHeaderOnly));

        // The first toggle sorts ascending: 08:00 (2), 10:00 (0), then the missing time (1) last.
        list.ToggleSort(ResultListColumn.ReceivedAt);
        Assert.Equal(new[] { 2, 0, 1 }, list.DisplayRows.Select(r => r.SourceIndex));
        Assert.Equal("受信日時 ▲", AnalysisResultListSorter.HeaderText("受信日時", ResultListColumn.ReceivedAt, list.SortState));

        // The second toggle on the same column sorts descending: 10:00 (0), 08:00 (2), with the
        // missing time still last. Source row 2 therefore sits at display index 1.
        list.ToggleSort(ResultListColumn.ReceivedAt);
        Assert.Equal(new[] { 0, 2, 1 }, list.DisplayRows.Select(r => r.SourceIndex));
        Assert.Equal("受信日時 ▼", AnalysisResultListSorter.HeaderText("受信日時", ResultListColumn.ReceivedAt, list.SortState));
        // Only the sorted column's header gets an arrow.
        Assert.Equal("件名", AnalysisResultListSorter.HeaderText("件名", ResultListColumn.Subject, list.SortState));
        Assert.Equal(1, list.DisplayIndexOf(2));

        // Switching to another column starts ascending again: subjects a, b, n give source rows 2,
        // 0, 1.
        list.ToggleSort(ResultListColumn.Subject);
        Assert.False(list.SortState.Descending);
        Assert.Equal(new[] { 2, 0, 1 }, list.DisplayRows.Select(r => r.SourceIndex));
    }

    [Fact]
    public void Status_order_puts_failures_before_completed_mails()
    {
        // Lower order values come first when sorting by status, so internal errors rank ahead of
        // parse failures and both rank ahead of successful analyses.
        Assert.True(AnalysisResultListSorter.StatusOrder(Core.Models.MailAnalysisStatus.InternalError)
            < AnalysisResultListSorter.StatusOrder(Core.Models.MailAnalysisStatus.InputParseFailed));
        Assert.True(AnalysisResultListSorter.StatusOrder(Core.Models.MailAnalysisStatus.InputParseFailed)
            < AnalysisResultListSorter.StatusOrder(Core.Models.MailAnalysisStatus.Success));
    }

    [Fact]
    public void Candidate_tab_shows_related_past_mails_or_why_none_were_searched()
    {
        using var mail = new TestMail();
        var db = new SqliteAnalysisDatabase(new SqliteStorageOptions(Path.Combine(mail.Dir, "MailAnalyzer.db")));
        var repo = new SqliteAnalyzedMailRepository(db);
        var recorder = new AnalysisHistoryRecorder(repo);
        // Both mails share sender, subject and Reply-To and differ only in Message-ID and date, so
        // the older one is a candidate for the newer.
        string Headers(string id, string date) => TestMail.Headers(from: "Card <info@bad.example>", subject: "【重要】お支払い情報の更新",
            messageId: id, date: date, extra: "Reply-To: pay@collect.example");
        recorder.Record(TestMail.Service().Analyze(mail.Write("old.eml", Headers("<o@bad.example>", "Mon, 14 Dec 2026 08:00:00 +0900"))));
        var history = recorder.Record(TestMail.Service().Analyze(mail.Write("new.eml", Headers("<n@bad.example>", "Mon, 14 Dec 2026 09:00:00 +0900"))));
        // The search starts from the id under which the newer mail was saved.
        var search = new CampaignCandidateFinder(repo, new SqliteCampaignCandidateRepository(db), null, repo).Search(history.SaveResult.MailId);
        var relation = new CampaignRelationCoordinator(repo, new CampaignRelationEvaluator()).EvaluateCandidates(search);

        // The tab title carries the number of candidates found.
        Assert.Equal("過去メール候補 (1)", CampaignCandidatePresenter.TabTitle(search));
        var details = CampaignCandidatePresenter.Details(true, history, search, relation);
        // Details list the older mail's date, the matching Reply-To address and a high relation
        // level.
        Assert.Contains("2026/12/14 08:00", details);
        Assert.Contains("Reply-Toアドレス一致 = pay@collect.example", details);
        Assert.Contains("関連度: 高", details);

        // Without a search result the title has no count. The details then explain why nothing was
        // searched: history not used, a mail not eligible for saving, or a failed search.
        Assert.Equal("過去メール候補", CampaignCandidatePresenter.TabTitle(null));
        Assert.Contains("使用していない", CampaignCandidatePresenter.Details(false, null, null, null));
        Assert.Contains("保存しない", CampaignCandidatePresenter.Details(true,
            new AnalysisHistoryRecordResult(AnalysisHistoryRecordStatus.NotEligible, null), null, null));
        Assert.Contains("失敗", CampaignCandidatePresenter.Details(true, history,
            CampaignCandidateSearchResult.NotCompleted(CampaignCandidateSearchStatus.Failed, history.SaveResult.MailId), null));
    }

    [Fact]
    public void Verification_option_uses_its_own_database_config_and_consent_beside_it()
    {
        // Without arguments there is no verification mode, the default database path is used and
        // the window title is unchanged.
        var normal = StartupOptions.Parse(Array.Empty<string>());
        Assert.False(normal.IsVerificationEnvironment);
        Assert.Equal(SqliteStoragePaths.DefaultDatabasePath, normal.DatabasePath);
        Assert.Equal("不審メールチェック", StartupOptions.FormatWindowTitle("不審メールチェック", normal));

        var dir = Path.Combine(Path.GetTempPath(), "verify-" + Guid.NewGuid().ToString("N"));
        // The database path after --verification-db decides every other location: config goes into
        // a "config" folder beside it, ignoring the user and legacy folders passed in, and the
        // consent file sits next to it.
        var options = StartupOptions.Parse(new[] { "--verification-db", Path.Combine(dir, "verify.db") });
        Assert.True(options.IsVerificationEnvironment);
        Assert.Contains("検証環境", StartupOptions.FormatWindowTitle("不審メールチェック", options));
        var config = ConfigLocation.Resolve(options, Path.Combine(dir, "..", "user"), Path.Combine(dir, "..", "legacy"));
        Assert.Equal(Path.Combine(dir, "config"), config.UserDirectory);
        Assert.Equal(Path.Combine(dir, TermsConsentLocation.FileName), TermsConsentLocation.Resolve(options, TermsConsentLocation.DefaultPath).Path);

        // The option without a value, or any unknown argument, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => StartupOptions.Parse(new[] { "--verification-db" }));
        Assert.Throws<ArgumentException>(() => StartupOptions.Parse(new[] { "--unknown" }));
    }
}
