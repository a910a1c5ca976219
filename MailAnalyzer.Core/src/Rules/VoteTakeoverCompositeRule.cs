/*
 * Emits a Warning when the earlier findings for one mail include a vote or support request, an
 * external URL and at least one login or credential intent together; if any of these is missing,
 * nothing is emitted. The evidence lists every matched login intent in the order of
 * LoginOrCredentialIntentRuleIds.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// COMPOSITE_VOTE_TAKEOVER / 投票・応援依頼のアカウント乗っ取り型スパム。
/// INTENT_VOTE_OR_SUPPORT_REQUEST(投票・いいね・応援を求める)が存在し、かつ外部URLが存在し、
/// さらに本文にログイン/認証情報誘導が併存する場合に、SNS等で見られる
/// 「正規アカウントが乗っ取られて友人・知人になりすまして送信する投票依頼スパム」の型として警告する。
///
/// 投票・応援の依頼だけ、または外部URLだけでは発火しない(個人の雑談・コミュニティ告知での投票依頼を
/// 一律に危険判定しない方針のため)。「投票依頼」と「ログイン誘導」の*本文上の併存*を根拠とする。
///
/// 送信者のドメインや送信者名を根拠に判断しない: 正規アカウント(フリーメール等)が乗っ取られている前提のため、
/// 送信者が誰かよりも、本文のどんな行動を求めているかで判断する。
/// </summary>
public sealed class VoteTakeoverCompositeRule : ICompositeRule
{
	public const string Id = "COMPOSITE_VOTE_TAKEOVER";

	// 本文のログイン・認証情報に関する要求 Intent のうち、外部URLと組み合わさることがフィッシング方向の根拠になるもの。
	// (INTENT_PASSWORD_CHANGE_REQUEST は正規のパスワードポリシー通知にも出現するため、ここに含めない。)
	private static readonly string[] LoginOrCredentialIntentRuleIds =
	[
		"INTENT_LOGIN_REDIRECT",
		"INTENT_CREDENTIAL_REQUEST",
		"INTENT_AUTH_CODE_SHARE_REQUEST"
	];

	public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, IReadOnlyList<AnalysisFinding> baseFindings, AnalysisContext context)
	{
		bool hasVoteIntent = baseFindings.Any(f => f.RuleId == "INTENT_VOTE_OR_SUPPORT_REQUEST");
		bool hasExternalUrl = baseFindings.Any(f => f.RuleId == "EXTERNAL_URL_PRESENCE");
		// Keeps the array order, not the finding order: findings with
		// INTENT_AUTH_CODE_SHARE_REQUEST and then INTENT_LOGIN_REDIRECT give
		// "INTENT_LOGIN_REDIRECT, INTENT_AUTH_CODE_SHARE_REQUEST".
		List<string> matchedLogin = LoginOrCredentialIntentRuleIds.Where(id => baseFindings.Any(f => f.RuleId == id)).ToList();

		// A mail whose only login-type intent is INTENT_PASSWORD_CHANGE_REQUEST stops here, since
		// that ID is not in the list.
		if (!hasVoteIntent || !hasExternalUrl || matchedLogin.Count == 0)
		{
			yield break;
		}

		yield return new AnalysisFinding(
			Id,
			FindingSeverity.Warning,
			"投票・応援依頼＋ログイン/認証誘導の組み合わせを検出しました",
			"投票・応援を依頼する本文に、外部URLとログイン・認証関連の誘導が同時に含まれています。SNS等で見られる、正規アカウントが乗っ取られて友人・知人になりすまして送信される攻撃と同様の手口である可能性があります。送信元が正規に見えても注意してください。",
			$"該当したIntent: INTENT_VOTE_OR_SUPPORT_REQUEST, {string.Join(", ", matchedLogin)}",
			SurfaceNames.Interaction
		);
	}
}
