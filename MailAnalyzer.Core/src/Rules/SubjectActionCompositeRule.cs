/*
 * Combines findings that other rules have already produced for one mail: when an external URL is
 * present, a suspicious subject finding paired with a matching body intent yields at most one
 * Warning. The checks run in a fixed order (login subjects, then payment subjects, then prize
 * subjects) and stop at the first match. A mail that fits several patterns therefore gets only the
 * first warning.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// COMPOSITE_SUBJECT_ACTION / 件名と行動要求の組み合わせルール。
/// 同一メール単位で,件名が強い不審語(ログイン誘導・支払い/受取口座誘導・懸賞/ポイント励起)
/// であり,本文にログイン/認証情報誘導または振り込み/送金/口座変更誘導が存在し,かつ外部URLが
/// 存在する場合に警告する。件名に表示された意味に反して本文で別の行動が求められる件名なりすましと,
/// 件名と本文の意味不一致を繋ぐ複合ルールである。
/// 条件に該当しない場合は Finding を返さない(件名または本文の単独出現では発火しない)。
/// </summary>
public sealed class SubjectActionCompositeRule : ICompositeRule
{
	public const string Id = "COMPOSITE_SUBJECT_ACTION";

	// 本文のログイン/認証情報に関する行動要求 Intent。
	private static readonly string[] CredentialLikeIntentRuleIds =
	[
		"INTENT_CREDENTIAL_REQUEST",
		"INTENT_AUTH_CODE_SHARE_REQUEST",
		"INTENT_PASSWORD_CHANGE_REQUEST"
	];

	public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, IReadOnlyList<AnalysisFinding> baseFindings, AnalysisContext context)
	{
		bool hasExternalUrl = HasFinding(baseFindings, "EXTERNAL_URL_PRESENCE");
		// Credential intents count toward both the login group and the money group below.
		bool hasCredentialIntent = CredentialLikeIntentRuleIds.Any(id => HasFinding(baseFindings, id));

		// ログイン誘導・認証情報要求・外部URLがすべて揃う場合は、本ルールでは警告しない。
		if (HasFinding(baseFindings, "INTENT_LOGIN_REDIRECT") && hasExternalUrl && hasCredentialIntent)
		{
			// Example: SUBJECT_LOGIN with INTENT_LOGIN_REDIRECT, INTENT_CREDENTIAL_REQUEST and
			// EXTERNAL_URL_PRESENCE stops here with no finding; the same mail without the
			// credential intent reaches the login warning.
			yield break;
		}

		if (!hasExternalUrl)
		{
			yield break;
		}

		bool hasLoginOrCredentialIntent =
			HasFinding(baseFindings, "INTENT_LOGIN_REDIRECT")
			|| hasCredentialIntent;

		// Because credential intents are included here, a payment-update subject with only a
		// credential request still warns.
		bool hasMoneyOrAccountIntent =
			HasFinding(baseFindings, "INTENT_MONEY_REQUEST")
			|| HasFinding(baseFindings, "INTENT_BANK_ACCOUNT_CHANGE")
			|| hasCredentialIntent;

		if (hasLoginOrCredentialIntent
			&& (HasFinding(baseFindings, "SUBJECT_LOGIN") || HasFinding(baseFindings, "SUBJECT_SUBSCRIPTION_UPDATE")))
		{
			yield return Warning(
				"件名のログイン誘導と、本文のログイン・認証情報関連要求＋外部URLの組み合わせを検出しました",
				"件名にSUBJECT_LOGIN/SUBJECT_SUBSCRIPTION_UPDATE相当の表現があり、本文にもログインまたは認証情報に関連する要求と外部URLが含まれています。件名だけでなく本文・リンク先の内容もあわせて疑わしいため、フィッシング・正規アカウント乗っ取りの疑いがあります。"
			);
			// Stopping here makes the first matching subject pattern the only warning.
			yield break;
		}

		if (hasMoneyOrAccountIntent && HasFinding(baseFindings, "SUBJECT_PAYMENT_UPDATE"))
		{
			yield return Warning(
				"件名の支払い情報更新の誘導と、本文の金銭・認証情報関連要求＋外部URLの組み合わせを検出しました",
				"件名にSUBJECT_PAYMENT_UPDATE相当の表現があり、本文にも金銭または認証情報に関連する要求と外部URLが含まれています。支払い方法の変更を求める内容は、記載のリンクからではなく既知の連絡先・公式サイトでご確認ください。"
			);
			yield break;
		}

		if (hasLoginOrCredentialIntent && HasFinding(baseFindings, "SUBJECT_PRIZE_REWARD"))
		{
			yield return Warning(
				"件名の懸賞・ポイントに関する表現と、本文のログイン・認証情報関連要求＋外部URLの組み合わせを検出しました",
				"件名にSUBJECT_PRIZE_REWARD相当の表現があり、本文にもログインまたは認証情報に関連する要求と外部URLが含まれています。懸賞・ポイント付与を理由にログインや認証情報の入力を求める手口はフィッシングでよく使われます。"
			);
		}
	}

	private static bool HasFinding(IReadOnlyList<AnalysisFinding> findings, string ruleId)
	{
		// Matches on exact rule ID only; the severity or number of matching findings is not
		// considered.
		return findings.Any(f => f.RuleId == ruleId);
	}

	private static AnalysisFinding Warning(string title, string description)
	{
		return new AnalysisFinding(
			Id,
			FindingSeverity.Warning,
			title,
			description,
			"件名Intent＋本文Intent＋外部URLの組み合わせ",
			SurfaceNames.Interaction
		);
	}
}
