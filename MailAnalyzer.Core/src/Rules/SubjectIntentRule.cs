/*
 * Matches configurable subject keywords. Each instance holds its own ID, keyword list and texts,
 * and emits one Info finding that lists every keyword found in the subject. Keywords in the
 * standalone set must appear as separate ASCII words in a normalized uppercase subject. All other
 * keywords are substring-matched against the searchable key of the subject.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Text;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 件名に含まれる意味語を検出し、ログイン誘導/認証トラブル/支払い更新/懸賞報酬等の
/// Interaction リスクに反映するルール。
///
/// このルールは文字列一致のみで、ブランド実在判定・ドメイン突合・URL展開・EC/支払い文脈照合は行わない
/// (これらは後段のブランド判定/複合ルールの領域)。件名だけでは断定せず、本文もあわせて確認を促す
/// 文言に留める。
/// </summary>
public sealed class SubjectIntentRule : IAnalysisRule
{
	private readonly string _ruleId;

	private readonly string[] _keywords;

	private readonly string _title;

	private readonly string _description;

	/// <summary>
	/// The comparison is ordinal, so a keyword is treated as standalone only if its spelling and
	/// case are identical in both arrays.
	/// </summary>
	private readonly HashSet<string> _standaloneAsciiKeywords;

	public SubjectIntentRule(
		string ruleId,
		string[] keywords,
		string title,
		string description,
		string[]? standaloneAsciiKeywords = null)
	{
		_standaloneAsciiKeywords = new HashSet<string>(standaloneAsciiKeywords ?? Array.Empty<string>(), StringComparer.Ordinal);
		_ruleId = ruleId;
		_keywords = keywords;
		_title = title;
		_description = description;
	}

	public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
	{
		if (string.IsNullOrEmpty(mailData.Subject))
		{
			yield break;
		}

		string searchable = NameNormalizer.BuildSearchableKey(mailData.Subject);
		// A subject whose searchable key is empty yields no finding.
		if (searchable.Length == 0)
		{
			yield break;
		}

		// 単独の英単語として扱うキーワードは、前後が英数字でないかを空白区切りの大文字化済み件名で確認する。
		// それ以外のキーワード(日本語等)は正規化済みの検索キー(大文字小文字も吸収済み)に含まれるかで確認する。
		string? spacedUpper = null;

		// The spaced uppercase subject is built lazily on the first standalone keyword and then
		// reused, and each keyword goes through the same key builder as the subject so both sides
		// compare alike.
		var matchedKeywords = _keywords
			.Where(k => _standaloneAsciiKeywords.Contains(k)
				? StandaloneAsciiWord.ContainsSpacedStandalone(spacedUpper ??= BuildSpacedUpper(mailData.Subject), NameNormalizer.BuildSearchableKey(k))
				: searchable.Contains(NameNormalizer.BuildSearchableKey(k), StringComparison.Ordinal))
			.ToList();

		if (matchedKeywords.Count == 0)
		{
			yield break;
		}

		yield return new AnalysisFinding(
			_ruleId,
			FindingSeverity.Info,
			_title,
			_description + " 件名だけでは断定せず、本文やリンク先の内容とあわせてご確認ください。",
			$"件名から検出: {string.Join(", ", matchedKeywords)}",
			"Subject"
		);
	}

	private static string BuildSpacedUpper(string subject)
	{
		string stripped = BidiTextAnalyzer.StripFormattingAndInvisible(subject);
		try
		{
			// FormKC folds compatibility forms, such as full-width letters, into plain ones before
			// uppercasing; if normalization throws ArgumentException on invalid text, the stripped
			// string is used unnormalized.
			stripped = stripped.Normalize(System.Text.NormalizationForm.FormKC);
		}
		catch (ArgumentException)
		{
		}

		return stripped.ToUpperInvariant();
	}
}
