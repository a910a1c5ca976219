/*
 * Gives tests a throwaway folder, helpers to write .eml files into it, and the analysis service
 * built with default rules and company profile, optionally with own-company and partner profiles.
 * Headers builds the header block with LF line ends. Write turns those into CRLF and appends fixed
 * single-part text/plain headers, so helpers that rewrite a written file can find the MIME-Version
 * line after the caller's headers.
 */
using MailAnalyzer.Core.Analysis;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;
using MailAnalyzer.Readers.Eml;

namespace MailAnalyzer.Tests;

/// <summary>Temporary folder with .eml files, and the analysis service as the program builds it.</summary>
public sealed class TestMail : IDisposable
{
    /// <summary>
    /// A GUID-named folder per instance keeps tests that run in parallel from sharing files.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "mailtest-" + Guid.NewGuid().ToString("N"));

    public TestMail() => Directory.CreateDirectory(Dir);

    public static MailAnalysisService Service(OwnCompanyProfile own = null, IReadOnlyList<PartnerProfile> partners = null) =>
        new(new[] { new EmlMailReader() }, DefaultAnalysisRules.CreateDefault(), DefaultAnalysisRules.RuleSetVersion,
            DefaultCompanyProfile.CreateDefault(), DefaultIdentityRules.CreateDefault(), DefaultCompositeRules.CreateDefault(),
            own, partners);

    /// <summary>Writes a mail; headers are given whole, one per line.</summary>
    public string Write(string name, string headers, string body = "本日の会議資料をお送りします。")
    {
        var path = Path.Combine(Dir, name);
        // Trim removes the trailing LF from Headers() so no blank line ends the header block
        // early. Collapsing CRLF to LF before expanding LF to CRLF keeps any existing CRLF from
        // turning into CR CR LF.
        File.WriteAllText(path, headers.Trim().Replace("\r\n", "\n").Replace("\n", "\r\n")
            + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" + body + "\r\n");
        return path;
    }

    /// <summary>
    /// A null messageId or date leaves that header out. extra is appended as given and must carry
    /// its own line breaks between headers.
    /// </summary>
    public static string Headers(string from = "Sender <sender@mail.example>", string subject = "会議資料", string messageId = "<m1@mail.example>",
        string date = "Mon, 14 Dec 2026 09:00:00 +0900", string extra = "") =>
        $"From: {from}\nTo: user@corp.example\nSubject: {subject}\n" + (messageId == null ? "" : $"Message-ID: {messageId}\n")
        + (date == null ? "" : $"Date: {date}\n") + extra;

    public void Dispose()
    {
        // An IOException while deleting, such as a file still open, is ignored so disposal never
        // fails a test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
