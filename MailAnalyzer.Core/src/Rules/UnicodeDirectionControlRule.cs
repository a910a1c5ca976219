/*
 * Checks the display name and the subject for suspicious formatting characters through
 * BidiTextAnalyzer. If either field has any, it returns one Caution finding whose evidence names
 * only the affected fields, never the characters themselves.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 表示名・件名に不可視文字・方向制御文字・表示上区別しにくい書式制御文字が含まれているかを検出する。
/// <para>
/// 内部文字列(Unicode abuse 判定)には常に生値を使い、ログ/UI/メール文面には <see cref="BidiTextAnalyzer.ToSafeDisplayToken"/> または
/// <see cref="BidiTextAnalyzer.SanitizeForDisplay"/> 経由でのみ表示する。本ルールは説明文に文字の種類のカウントを挙げず、
/// 検出箇所(どの値にあったか)を安全に表示するだけに留める。
/// </para>
/// <para>
/// 書記素クラスター単位の表示名成立性(完全な書記素解析を要する領域)は本ルールの対象外で、別ルールとして扱う。
/// </para>
/// </summary>
public sealed class UnicodeDirectionControlRule : IAnalysisRule
{
	public const string Id = "UNICODE_DIRECTION_CONTROL";

	public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
	{
		// The two fields are checked independently, so a hit in both gives the evidence "検出箇所:
		// 表示名・件名".
		var targets = new List<string>();
		if (BidiTextAnalyzer.ContainsSuspiciousFormatting(mailData.DisplayName))
		{
			targets.Add("表示名");
		}

		if (BidiTextAnalyzer.ContainsSuspiciousFormatting(mailData.Subject))
		{
			targets.Add("件名");
		}

		// No flagged field means no finding.
		if (targets.Count == 0)
		{
			yield break;
		}

		yield return new AnalysisFinding(
			Id,
			FindingSeverity.Caution,
			"表示名に方向制御・不可視文字が含まれています",
			"表示方法と内部文字列が異なる可能性があります。右横書き言語との混在等、正規の国際化表示でも使われることがあるため、これ単独でなりすまし・偽装を確定するものではありません。",
			$"検出箇所: {string.Join("・", targets)}",
			"Identity",
			null,
			RiskCategory.Identity,
			10
		);
	}
}
