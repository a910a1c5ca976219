/*
 * Drives TermsStartupGate through its consent flows, with a scripted TestPrompt standing in for
 * the dialogs. It covers first agreement saved and not asked again, decline, altered terms text,
 * failed consent saves, and the viewer's list of documents. Run builds a gate from default startup
 * options, a folder holding the terms file and a consent file path, then returns the gate's
 * outcome. The prompt records every request, error and save failure so tests can check what a user
 * would have been shown. The shipped terms file is read from the test output folder.
 */
using MailAnalyzer.App.WinForms;
using MailAnalyzer.App.WinForms.Terms;
using MailAnalyzer.Core.Terms;

namespace MailAnalyzer.Tests;

public class TermsTests
{
    /// <summary>Answers the gate as a user would and records what it was asked.</summary>
    private sealed class TestPrompt(TermsConsentDecision decision, params TermsSaveFailureChoice[] saveChoices) : ITermsConsentPrompt
    {
        /// <summary>
        /// Save-failure answers are consumed in the order given to the constructor.
        /// </summary>
        private readonly Queue<TermsSaveFailureChoice> _saveChoices = new(saveChoices);
        public List<TermsConsentReason> Requests { get; } = new();
        public List<TermsDocumentError> TermsErrors { get; } = new();
        public int SaveFailures { get; private set; }

        /// <summary>
        /// Gives the same fixed decision to every request and records why it was asked.
        /// </summary>
        public TermsConsentDecision RequestConsent(TermsDocument document, TermsConsentReason reason)
        {
            Requests.Add(reason);
            return decision;
        }

        public void ReportTermsError(TermsDocumentLoadResult error) => TermsErrors.Add(error.Error);

        public TermsSaveFailureChoice ReportSaveFailure(TermsConsentSaveResult failure)
        {
            SaveFailures++;
            // When the queued answers run out the prompt answers Exit, so a retry loop always
            // ends.
            return _saveChoices.Count > 0 ? _saveChoices.Dequeue() : TermsSaveFailureChoice.Exit;
        }
    }

    private static TermsGateResult Run(string documents, string consentPath, TestPrompt prompt)
    {
        // A gate that cannot be created fails the test here instead of reaching Run; the second
        // out value is discarded.
        Assert.True(TermsStartupGate.TryCreate(StartupOptions.Parse(Array.Empty<string>()), documents, prompt, consentPath, out var gate, out _));
        return gate.Run();
    }

    [Fact]
    public void First_consent_is_saved_and_not_asked_again()
    {
        using var dir = new TestMail();
        // The "data" subfolder does not exist yet, so the later read of the consent file only
        // succeeds if saving creates it.
        var consent = Path.Combine(dir.Dir, "data", TermsConsentLocation.FileName);
        var first = new TestPrompt(TermsConsentDecision.Agree);

        var result = Run(AppContext.BaseDirectory, consent, first);

        Assert.True(result.Proceed);
        Assert.Equal(TermsConsentReason.FirstConsent, Assert.Single(first.Requests));
        // The saved consent records the expected hash of the terms text.
        Assert.Contains(TermsInfo.ExpectedSha256, File.ReadAllText(consent));
        // This prompt would decline, but the stored consent is found first, so it is never asked
        // and the gate proceeds.
        var second = new TestPrompt(TermsConsentDecision.Decline);
        Assert.True(Run(AppContext.BaseDirectory, consent, second).Proceed);
        Assert.Empty(second.Requests);
    }

    [Fact]
    public void Declining_ends_without_saving_and_a_changed_terms_file_exits_with_code_3()
    {
        using var dir = new TestMail();
        var consent = Path.Combine(dir.Dir, TermsConsentLocation.FileName);
        var declined = Run(AppContext.BaseDirectory, consent, new TestPrompt(TermsConsentDecision.Decline));
        Assert.False(declined.Proceed);
        Assert.Equal(TermsGateResult.ExitCodeDeclined, declined.ExitCode);
        // Declining must leave no consent file behind.
        Assert.False(File.Exists(consent));

        // The shipped text is altered in two ways: an appended line changes only the hash, and
        // replacing the version text changes the version. Each copy is written into the temporary
        // folder, and the gate is pointed there.
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, TermsInfo.FileName));
        foreach (var (changed, error) in new[]
        {
            (text + "追記\n", TermsDocumentError.HashMismatch),
            (text.Replace("規約バージョン: 1.0", "規約バージョン: 2.0"), TermsDocumentError.VersionMismatch),
        })
        {
            File.WriteAllText(Path.Combine(dir.Dir, TermsInfo.FileName), changed);
            var prompt = new TestPrompt(TermsConsentDecision.Agree);
            var result = Run(dir.Dir, consent, prompt);
            // Either alteration ends with the terms-error exit code. The prompt receives that
            // single error and never a consent request.
            Assert.Equal(TermsGateResult.ExitCodeTermsError, result.ExitCode);
            Assert.Equal(error, Assert.Single(prompt.TermsErrors));
            Assert.Empty(prompt.Requests);
        }
    }

    [Fact]
    public void A_failed_save_is_retried_on_request_and_otherwise_exits_with_code_4()
    {
        using var dir = new TestMail();
        // An ordinary file used as the parent folder of the consent path, so every save attempt
        // fails.
        var blocker = Path.Combine(dir.Dir, "blocker");
        File.WriteAllText(blocker, "");
        // Retry then Exit: the gate reports two save failures and ends with the save-failed exit
        // code.
        var prompt = new TestPrompt(TermsConsentDecision.Agree, TermsSaveFailureChoice.Retry, TermsSaveFailureChoice.Exit);

        var result = Run(AppContext.BaseDirectory, Path.Combine(blocker, TermsConsentLocation.FileName), prompt);

        Assert.False(result.Proceed);
        Assert.Equal(TermsGateResult.ExitCodeSaveFailed, result.ExitCode);
        Assert.Equal(2, prompt.SaveFailures);
    }

    [Fact]
    public void The_viewer_reads_the_terms_notices_and_licence_files()
    {
        // Built from the output folder and the loaded terms document. The first entry is the terms
        // text, the notices entry names MimeKit, and one licence entry holds the Apache License
        // text.
        var shipped = TermsViewerCatalog.Build(AppContext.BaseDirectory, TermsInfo.Load(AppContext.BaseDirectory).Document);
        Assert.Contains("規約バージョン: 1.0", shipped.Entries[0].Load().Text);
        Assert.Contains("MimeKit", shipped.Entries[shipped.IndexOf(TermsViewerEntryKind.ThirdPartyNotices)].Load().Text);
        Assert.Contains(shipped.Entries, e => e.Kind == TermsViewerEntryKind.License && e.Load().Text.Contains("Apache License"));

        using var dir = new TestMail();
        // An empty folder and a null document: the terms entry is NotAvailable, the file-backed
        // entries are NotFound, and the notices message names the missing file.
        var empty = TermsViewerCatalog.Build(dir.Dir, null);
        Assert.Equal(TermsViewerContentStatus.NotAvailable, empty.Entries[0].Load().Status);
        var notices = empty.Entries[empty.IndexOf(TermsViewerEntryKind.ThirdPartyNotices)].Load();
        Assert.Equal(TermsViewerContentStatus.NotFound, notices.Status);
        Assert.Contains("THIRD-PARTY-NOTICES.txt", notices.Message);
        Assert.Equal(TermsViewerContentStatus.NotFound, empty.Entries[empty.IndexOf(TermsViewerEntryKind.License)].Load().Status);
    }
}
