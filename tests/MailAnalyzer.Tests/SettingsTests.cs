/*
 * Loads the three settings files through ConfigFileResolver from a user folder and a legacy
 * folder, builds an analysis service from the loaded profiles, and checks that findings and the
 * mail timestamp change with them. The order matters: resolve (which migrates the own-company file
 * into the user folder), load each profile, analyze, then resolve the timestamp against the
 * trusted receiving hosts.
 */
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Profiles;
using MailAnalyzer.Readers.Eml;

namespace MailAnalyzer.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_files_found_through_the_resolver_change_the_analysis()
    {
        using var mail = new TestMail();
        var user = Path.Combine(mail.Dir, "user");
        var legacy = Path.Combine(mail.Dir, "legacy");
        Directory.CreateDirectory(user);
        Directory.CreateDirectory(legacy);
        // The own-company file sits only in the legacy folder and is migrated on first resolve.
        File.WriteAllText(Path.Combine(legacy, "own-company.json"),
            "{\"companyName\":\"テスト商事\",\"officialDomains\":[\"corp.example\"],\"employees\":[{\"employeeId\":\"E1\",\"officialName\":\"山田 太郎\",\"emailAddresses\":[\"yamada@corp.example\"],\"isExecutive\":true}]}");
        File.WriteAllText(Path.Combine(user, "partners.json"),
            "[{\"partnerId\":\"P1\",\"companyName\":\"取引株式会社\",\"officialDomains\":[\"partner.example\"]}]");
        File.WriteAllText(Path.Combine(user, "trusted-receiving-hosts.json"), "{\"trustedReceivingHosts\":[\"mx.corp.example\"]}");

        // The user folder comes first and the legacy folder second. The own-company file exists
        // only in legacy, so resolving it reports Migrated and leaves a copy in the user folder,
        // which the load then reads.
        var resolver = new ConfigFileResolver(user, legacy);
        var own = resolver.Resolve(ConfigFileSpecs.OwnCompany);
        Assert.Equal(ConfigSource.Migrated, own.Source);
        Assert.True(File.Exists(Path.Combine(user, "own-company.json")));
        var ownProfile = OwnCompanyProfileLoader.Load(own.Path);
        var partners = PartnerProfileLoader.Load(resolver.Resolve(ConfigFileSpecs.Partners).Path);
        var hosts = TrustedReceivingHostsLoader.Load(resolver.Resolve(ConfigFileSpecs.TrustedReceivingHosts).Path);
        Assert.Equal(ProfileLoadStatus.Loaded, hosts.Status);

        // The sender uses the executive's official name with a free-mail address. This raises
        // executive impersonation only when the own-company profile is supplied; the default
        // service further down has no such profile and does not raise it.
        var service = TestMail.Service(ownProfile.Value, partners.Value);
        // With date: null the mail has no Date header, so the timestamp can only come from the
        // Received header, whose "by" host is the one listed in the trusted-hosts file.
        var ceo = mail.Write("ceo.eml", TestMail.Headers(from: "山田 太郎 <yamada.ceo@free.example>", date: null,
            extra: "Received: from out.free.example (out.free.example [192.0.2.10]) by mx.corp.example with ESMTP id abc; Mon, 14 Dec 2026 10:30:00 +0900"));
        var partner = mail.Write("partner.eml", TestMail.Headers(from: "取引株式会社 <billing@partner-pay.example>", messageId: "<m2@mail.example>"));

        var ceoResult = service.Analyze(ceo).Result;
        Assert.Contains(ceoResult.Findings, f => f.RuleId == "OWN_COMPANY_EXECUTIVE_IMPERSONATION");
        Assert.Contains(service.Analyze(partner).Result.Findings, f => f.RuleId == "PARTNER_IMPERSONATION");
        Assert.DoesNotContain(TestMail.Service().Analyze(ceo).Result.Findings, f => f.RuleId == "OWN_COMPANY_EXECUTIVE_IMPERSONATION");

        // The trusted host matches, so the time comes from the Received header and keeps its
        // +09:00 offset. With a list naming only another host, no time is given and the reason is
        // UntrustedReceivingHost.
        var time = new MailTimestampResolver(hosts.Value, new MimeKitReceivedDateParser()).Resolve(ceoResult.MailData);
        Assert.Equal(MailTimestampSource.TrustedReceivedHeader, time.Source);
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 30, 0, TimeSpan.FromHours(9)), time.Value);
        Assert.Equal(MailTimestampUnavailableReason.UntrustedReceivingHost,
            new MailTimestampResolver(new TrustedReceivingHosts(new[] { "other.example" }), new MimeKitReceivedDateParser()).Resolve(ceoResult.MailData).UnavailableReason);
    }
}
