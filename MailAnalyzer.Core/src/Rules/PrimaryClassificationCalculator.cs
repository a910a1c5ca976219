/*
 * Picks one primary classification from the findings by checking rule IDs in a fixed priority
 * order. The order is own-company impersonation, partner impersonation, brand impersonation and
 * account compromise, then any other non-Info finding, then the server spam verdict. The first
 * group that matches wins, so a mail with both partner and brand findings is classified as partner
 * impersonation.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

public static class PrimaryClassificationCalculator
{
    public static PrimaryClassification Calculate(IReadOnlyList<AnalysisFinding> findings)
    {
        bool HasRule(string ruleId) => findings.Any(f => f.RuleId == ruleId);

        // Order matters: reordering these blocks changes which classification wins when findings
        // from several groups are present.
        if (HasRule(OwnCompanyImpersonationRule.ExecutiveId) ||
            HasRule(OwnCompanyImpersonationRule.EmployeeId) ||
            HasRule("COMPOSITE_EXECUTIVE_BEC"))
        {
            return PrimaryClassification.OwnCompanyImpersonationSuspected;
        }

        if (HasRule(PartnerImpersonationRule.Id) ||
            HasRule(PartnerBecCompositeRule.Id))
        {
            return PrimaryClassification.PartnerImpersonationSuspected;
        }

        if (HasRule("BRAND_SENDER_DOMAIN_MISMATCH") ||
            HasRule("BRAND_LINK_DOMAIN_MISMATCH") ||
            HasRule("COMPOSITE_BRAND_IMPERSONATION"))
        {
            return PrimaryClassification.BrandImpersonationSuspected;
        }

        if (HasRule("COMPOSITE_LOGIN_CREDENTIAL_TAKEOVER") ||
            HasRule("COMPOSITE_VOTE_TAKEOVER") ||
            HasRule("COMPOSITE_SUBJECT_ACTION"))
        {
            return PrimaryClassification.AccountCompromiseSuspected;
        }

        // Every non-Info finding counts here except the Caution spam verdict.
        bool hasAttentionFindings = findings.Any(f => f.Severity != FindingSeverity.Info && !ServerSpamVerdictRule.IsFloorOnlyFinding(f));
        if (hasAttentionFindings)
        {
            return PrimaryClassification.OtherSuspiciousMailSuspected;
        }

        // ServerSpamJudged is reached only when the Caution spam verdict is the sole non-Info
        // finding.
        bool hasFloorFindings = findings.Any(ServerSpamVerdictRule.IsFloorOnlyFinding);
        // An empty list, or one holding only Info findings, gives NoNotableFindings.
        return hasFloorFindings ? PrimaryClassification.ServerSpamJudged : PrimaryClassification.NoNotableFindings;
    }
}
