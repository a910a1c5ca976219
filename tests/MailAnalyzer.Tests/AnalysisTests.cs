using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Tests;

public class AnalysisTests
{
    [Fact]
    public void AnalyzeBatch_gives_each_file_its_outcome()
    {
        using var mail = new TestMail();
        var phishing = mail.Write("phish.eml",
            TestMail.Headers(from: "Card Support <support@evil.example>", subject: "【重要】アカウント確認",
                extra: "Reply-To: collect@other.example\nAuthentication-Results: mx.corp.example; spf=fail smtp.mailfrom=evil.example; dkim=none; dmarc=fail header.from=evil.example"),
            "至急、下記URLからログインしてパスワードを入力してください。\nhttps://login.evil.example/verify\n");
        var plain = mail.Write("plain.eml", TestMail.Headers());
        var text = Path.Combine(mail.Dir, "note.txt");
        File.WriteAllText(text, "hello");
        var broken = Path.Combine(mail.Dir, "broken.eml");
        File.WriteAllBytes(broken, new byte[0]);

        var batch = TestMail.Service().AnalyzeBatch(new[] { phishing, plain, Path.Combine(mail.Dir, "missing.eml"), text, broken });

        Assert.Equal(BatchAnalysisStatus.Completed, batch.Status);
        var risky = batch.Items[0].Outcome.Result;
        Assert.Contains(risky.Findings, f => f.RuleId == "AUTH_DMARC_FAIL");
        Assert.Contains(risky.Findings, f => f.RuleId == "REPLY_TO_DOMAIN_MISMATCH");
        Assert.True(risky.AttentionLevel >= AttentionLevel.Warning);
        Assert.True(risky.RiskScore.Total > 0);
        Assert.NotEqual(PrimaryClassification.NoNotableFindings, risky.PrimaryClassification);
        Assert.NotNull(risky.RecommendedAction);
        Assert.Equal(PrimaryClassification.NoNotableFindings, batch.Items[1].Outcome.Result.PrimaryClassification);
        Assert.Equal(MailAnalysisStatus.FileNotFound, batch.Items[2].Outcome.Status);
        Assert.Equal(MailAnalysisStatus.UnsupportedFormat, batch.Items[3].Outcome.Status);
        Assert.Equal(MailAnalysisStatus.InputParseFailed, batch.Items[4].Outcome.Status);
    }

    [Fact]
    public void AnalyzeBatch_refuses_more_than_the_limit()
    {
        var batch = TestMail.Service().AnalyzeBatch(Enumerable.Repeat("x.eml", 101).ToList());
        Assert.Equal(BatchAnalysisStatus.RejectedTooManyFiles, batch.Status);
        Assert.Empty(batch.Items);
        Assert.Equal(101, batch.RequestedCount);
    }
}
