/*
 * Checks end-to-end analysis on a shared service configured with one brand and one partner. It
 * covers composite rules and how they set the attention level and classification, content hashing
 * that ignores the transfer encoding, and the reading of Received addresses and signature blocks.
 * Each case writes a .eml file into a TestMail folder, runs the service on it, and asserts on the
 * findings or the mail data. WriteMultipart takes a file already written by TestMail and replaces
 * everything from its MIME-Version line onward with a two-part multipart body.
 */
using System.Security.Cryptography;
using MailAnalyzer.Core.Analysis;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;
using MailAnalyzer.Readers.Eml;

namespace MailAnalyzer.Tests;

public class RuleTests
{
    /// <summary>
    /// In this Authentication-Results header, SPF and DKIM pass but DMARC fails for a From domain
    /// that is not the brand's registered domain. It is passed as the extra header so that the
    /// DMARC-based composite rules have a failure to react to.
    /// </summary>
    private const string DmarcFail = "Authentication-Results: mx.corp.example; spf=pass; dkim=pass; dmarc=fail header.from=card-login.example";

    /// <summary>
    /// Built once for the whole class. The brand's display name is tied to card.example and partner
    /// P1 to partner.example, so those names shown with other domains count as impersonation. No
    /// own-company profile is given.
    /// </summary>
    private static readonly MailAnalysisService Service = new(
        new[] { new EmlMailReader() }, DefaultAnalysisRules.CreateDefault(), DefaultAnalysisRules.RuleSetVersion,
        new CompanyProfile { Brands = [new BrandDefinition("テストカード", ["card.example"])] },
        DefaultIdentityRules.CreateDefault(), DefaultCompositeRules.CreateDefault(), null,
        new[] { new PartnerProfile { PartnerId = "P1", CompanyName = "取引株式会社", OfficialDomains = ["partner.example"] } });

    /// <summary>
    /// A fresh GUID file name on every call keeps repeated analyses in one TestMail folder from
    /// overwriting each other.
    /// </summary>
    private static AnalysisResult Analyze(TestMail mail, string from, string body, string extra = "") =>
        Service.Analyze(mail.Write(Guid.NewGuid().ToString("N") + ".eml", TestMail.Headers(from: from, extra: extra), body)).Result;

    [Fact]
    public void Composite_rules_raise_the_attention_level_by_their_severity()
    {
        using var mail = new TestMail();

        // Brand display name, a lookalike sender domain, a link to the same lookalike domain and a
        // DMARC failure together should give exactly one brand-impersonation composite, at Warning
        // in the Interaction category. The whole mail's attention level is expected to match that
        // severity.
        var brand = Analyze(mail, "テストカード <info@card-login.example>", "ご確認ください https://card-login.example/x", DmarcFail);
        var composite = Assert.Single(brand.Findings, f => f.RuleId == BrandImpersonationCompositeRule.Id);
        Assert.Equal(FindingSeverity.Warning, composite.Severity);
        Assert.Equal(SurfaceNames.Interaction, composite.Category);
        Assert.Equal(AttentionLevel.Warning, brand.AttentionLevel);
        Assert.Equal(PrimaryClassification.BrandImpersonationSuspected, brand.PrimaryClassification);

        // Only the brand's own link, but DMARC failed: the DMARC/brand composite is the highest level.
        var dmarc = Analyze(mail, "テストカード <info@card-login.example>", "ご確認ください https://card.example/x", DmarcFail);
        // The raised level comes with a recommended action, while the quiet mail below gets none.
        Assert.Equal(FindingSeverity.HighWarning, Assert.Single(dmarc.Findings, f => f.RuleId == "COMPOSITE_AUTH_DMARC_BRAND").Severity);
        Assert.Equal(AttentionLevel.HighWarning, dmarc.AttentionLevel);
        Assert.NotNull(dmarc.RecommendedAction);

        // The partner's company name on a domain that only resembles partner.example. This body
        // carries two payment intents (an account change and a transfer request) and gives
        // Warning. The single-intent body below gives only Caution but still classifies the mail
        // as partner impersonation.
        var twoIntents = Analyze(mail, "取引株式会社 <billing@partner-pay.example>", "振込先を変更しました。新しい振込先へ送金をお願いします。");
        Assert.Equal(FindingSeverity.Warning, Assert.Single(twoIntents.Findings, f => f.RuleId == "COMPOSITE_PARTNER_BEC").Severity);
        var oneIntent = Analyze(mail, "取引株式会社 <billing@partner-pay.example>", "ご入金をお願いします。");
        Assert.Equal(FindingSeverity.Caution, Assert.Single(oneIntent.Findings, f => f.RuleId == "COMPOSITE_PARTNER_BEC").Severity);
        Assert.Equal(PrimaryClassification.PartnerImpersonationSuspected, oneIntent.PrimaryClassification);

        // No brand or partner name and a neutral body: no attention level and no recommended
        // action.
        var quiet = Analyze(mail, "Sender <sender@mail.example>", "本日の会議資料をお送りします。");
        Assert.Equal(AttentionLevel.None, quiet.AttentionLevel);
        Assert.Null(quiet.RecommendedAction);
    }

    [Fact]
    public void The_reader_hashes_decoded_content_so_the_transfer_encoding_does_not_matter()
    {
        using var mail = new TestMail();
        // The same attachment bytes go into every mail, always as base64, so only the body part's
        // encoding differs between the two files.
        var attachment = System.Text.Encoding.UTF8.GetBytes("請求書の控え\n");
        string Write(string name, string bodyEncoding, string body) =>
            WriteMultipart(mail.Write(name, TestMail.Headers()), bodyEncoding, body, "Content-Type: text/plain; name=\"memo.txt\"\r\n"
                + "Content-Disposition: attachment; filename=\"memo.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(attachment));

        // Same body text in both mails: written raw as 8bit here, and base64-encoded in the next
        // mail.
        var plain = Service.Analyze(Write("a.eml", "8bit", "本文です")).Result.MailData;
        var encoded = Service.Analyze(Write("b.eml", "base64", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("本文です")))).Result.MailData;

        var info = Assert.Single(plain.Attachments);
        Assert.Equal(attachment.Length, info.SizeBytes);
        // The expected digest format is lowercase hex SHA-256 without dashes, taken over the
        // decoded attachment bytes rather than the base64 text.
        Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(attachment)).Replace("-", "").ToLowerInvariant(), info.Sha256);
        Assert.Equal(1, plain.ContentFingerprint.Attachments.Count);
        Assert.NotNull(plain.ContentFingerprint.Body.PlainHash);
        // Only a text/plain body exists, so there is no HTML hash.
        Assert.Null(plain.ContentFingerprint.Body.HtmlHash);
        // Decoded content is identical, so the fingerprints match, while the raw file hashes
        // differ because the bytes on disk differ.
        Assert.Equal(plain.ContentFingerprint, encoded.ContentFingerprint);
        Assert.NotEqual(plain.RawFileSha256, encoded.RawFileSha256);

        // A forwarded mail (message/rfc822) is an attachment hashed as written.
        string Forward(string name, string subject) => WriteMultipart(mail.Write(name, TestMail.Headers()), "8bit", "転送します",
            "Content-Type: message/rfc822\r\nContent-Disposition: attachment\r\n\r\n" + TestMail.Headers(subject: subject).Replace("\n", "\r\n") + "\r\n本文");
        // Headers() ends lines with LF only; Forward turns them into CRLF so that the embedded
        // message uses the same line endings as the outer mail.
        var invoice = Service.Analyze(Forward("f1.eml", "請求書")).Result.MailData;
        Assert.NotNull(Assert.Single(invoice.Attachments).Sha256);
        Assert.Equal(1, invoice.ContentFingerprint.Attachments.Count);
        // The two forwards differ only in the embedded Subject, yet their fingerprints differ, so
        // the embedded headers are part of the hash.
        Assert.NotEqual(invoice.ContentFingerprint, Service.Analyze(Forward("f2.eml", "見積書")).Result.MailData.ContentFingerprint);
    }

    [Fact]
    public void Received_addresses_and_a_signature_block_are_read_from_ordinary_mail()
    {
        using var mail = new TestMail();
        // A tagged IPv6 literal and a compressed address that begins with "::" keep their colons.
        var received = Analyze(mail, "Sender <sender@mail.example>", "本文",
            "Received: from a.example ([IPv6:2001:db8::5]) by mx.corp.example\nReceived: from localhost (::1) by a.example");
        // Exactly two candidates, in the order the Received headers are written, with the IPv6 tag
        // and the surrounding brackets or parentheses removed.
        Assert.Equal(new[] { "2001:db8::5", "::1" }, received.MailData.SourceIpCandidates.Select(c => c.IpAddress));

        // The body ends with a newline: the block below the blank line is still the signature.
        var signed = Analyze(mail, "Sender <sender@mail.example>", "資料をお送りします。\n\n例株式会社 営業部\nTEL 03-1234-5678\nLINE: sales-example");
        // TestMail.Write appends CRLF after the body, which gives the trailing newline. The LINE
        // handle appears only in the signature block, so only the signature-only variant fires.
        Assert.Contains(signed.Findings, f => f.RuleId == MessagingAppRedirectRule.SignatureOnlyId);
        Assert.DoesNotContain(signed.Findings, f => f.RuleId == MessagingAppRedirectRule.Id);
    }

    /// <summary>
    /// Keeps the text before the first ordinal "MIME-Version", which is the header block
    /// TestMail.Write placed there. IndexOf returns -1 if that text is missing, and Substring then
    /// throws. Everything after it is replaced with multipart/mixed using boundary b1.
    /// </summary>
    private static string WriteMultipart(string path, string bodyEncoding, string body, string attachmentPart)
    {
        var raw = File.ReadAllText(path);
        var headers = raw.Substring(0, raw.IndexOf("MIME-Version", StringComparison.Ordinal));
        // attachmentPart is written verbatim after the second delimiter, so it must bring its own
        // part headers, blank line and content before the closing "--b1--".
        File.WriteAllText(path, headers + "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n"
            + "--b1\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: " + bodyEncoding + "\r\n\r\n" + body + "\r\n"
            + "--b1\r\n" + attachmentPart + "\r\n--b1--\r\n");
        return path;
    }
}
