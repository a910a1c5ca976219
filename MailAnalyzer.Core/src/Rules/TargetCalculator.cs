/*
 * Picks the impersonated name for the primary classification. It checks, in a fixed priority
 * order, the rule IDs tied to that classification and returns the TargetName of the first finding
 * that has one. Any other classification returns null.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 主判定から、なりすまし疑いの対象となる名称を決定する責務。
/// ドメインやメールアドレスから組織名を類推せず、Findingに既に抽出済みのTargetNameのみを参照する。
/// </summary>
public static class TargetCalculator
{
	public static string? Calculate(IReadOnlyList<AnalysisFinding> findings, PrimaryClassification classification)
	{
		string[] ruleIds = classification switch
		{
			PrimaryClassification.OwnCompanyImpersonationSuspected =>
			[
				"OWN_COMPANY_EXECUTIVE_IMPERSONATION", "OWN_COMPANY_EMPLOYEE_IMPERSONATION", "COMPOSITE_EXECUTIVE_BEC"
			],
			PrimaryClassification.PartnerImpersonationSuspected =>
			[
				"PARTNER_IMPERSONATION", "COMPOSITE_PARTNER_BEC"
			],
			PrimaryClassification.BrandImpersonationSuspected =>
			[
				"BRAND_SENDER_DOMAIN_MISMATCH", "BRAND_LINK_DOMAIN_MISMATCH", "COMPOSITE_BRAND_IMPERSONATION"
			],
			_ => Array.Empty<string>()
		};

		// Rule order, not finding order, sets the priority: a PARTNER_IMPERSONATION finding with a
		// target beats a COMPOSITE_PARTNER_BEC finding that appears earlier in the list.
		foreach (string ruleId in ruleIds)
		{
			AnalysisFinding? finding = findings.FirstOrDefault(f => f.RuleId == ruleId && f.TargetName is not null);
			if (finding is not null)
			{
				return finding.TargetName;
			}
		}

		return null;
	}
}
