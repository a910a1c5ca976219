/*
 * Reads the spam verdicts a receiving mail server left in the X-Spam-Flag and X-Spam-Status
 * headers and in the subject, and yields at most one finding. A yes verdict in any header value
 * wins and gives Caution. Otherwise, a subject marker with a no verdict gives an Info finding that
 * leaves attention unchanged, and a subject marker with no readable verdict gives Caution.
 * IsFloorOnlyFinding recognises the Caution findings, which lets the classification step report a
 * mail as server-judged spam when nothing else is suspicious. Every regex has a 200 ms timeout,
 * and a timeout is treated as no match.
 */
using System.Text.RegularExpressions;
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// 受信側MTAが付けた迷惑メール判定表記(件名のSPAM表記・X-Spam-Flag・X-Spam-Status)を読み取って、
/// 注意度計算へ渡す情報を出すルール。
/// </summary>
public sealed class ServerSpamVerdictRule : IAnalysisRule
{
    public const string Id = "SERVER_SPAM_VERDICT";

    /// <summary>
    /// このルールが出した注意(Caution)の検知かどうかを判定する。
    /// 分類の計算では、このような検知だけの場合を迷惑メール判定として扱う。
    /// </summary>
    public static bool IsFloorOnlyFinding(AnalysisFinding finding) =>
        string.Equals(finding.RuleId, Id, StringComparison.Ordinal)
        && finding.Severity == FindingSeverity.Caution;

    public const string RuleCategory = "SpamVerdict";

    /// <summary>件名の先頭に付く迷惑メール表記(*****SPAM*****・[SPAM])を、Re:/Fwd:の繰り返しを挟んでもよいものとして捉える。</summary>
    private static readonly Regex SubjectMarkerPattern = new(
        @"^\s*(?:(?:re|fwd?)\s*:\s*)*(?:\*{3,5}\s*SPAM\s*\*{3,5}|\[\s*SPAM\s*\])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>X-Spam-Flag / X-Spam-Status の判定値。後置語に依存しない(YES- / YES, score= / YES hits=)。</summary>
    private static readonly Regex YesPattern = new(
        @"^\s*yes\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// As with YesPattern, \b needs a non-word character or the end of the value after no. So a
    /// value such as none doesn't count as a no verdict, while no, score=... does.
    /// </summary>
    private static readonly Regex NoPattern = new(
        @"^\s*no\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>X-Spam-Status の表記(score=0.1347, required=5.0)。抜粋として利用者へ見せる。</summary>
    private static readonly Regex ScorePattern = new(
        @"score=(-?\d+(?:\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    private static readonly Regex RequiredPattern = new(
        @"required=(-?\d+(?:\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// For example, Re: Fwd: ***SPAM*** Offer matches because any number of Re:, Fw: or Fwd:
    /// prefixes may come first, while a marker later in the subject does not.
    /// </summary>
    public static bool HasSubjectSpamMarker(string? subject)
    {
        if (string.IsNullOrEmpty(subject))
        {
            return false;
        }

        try
        {
            return SubjectMarkerPattern.IsMatch(subject);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        IReadOnlyList<string> flags = mailData.ServerSpam.FlagValues;
        IReadOnlyList<string> statuses = mailData.ServerSpam.StatusValues;

        // One yes in any flag or status value is enough, even if other values say no.
        bool spamJudged =
            flags.Any(v => Matches(YesPattern, v)) ||
            statuses.Any(v => Matches(YesPattern, v));

        // A no verdict counts only when no value says yes, so conflicting headers resolve toward
        // spam.
        bool ham =
            !spamJudged &&
            (flags.Any(v => Matches(NoPattern, v)) ||
             statuses.Any(v => Matches(NoPattern, v)));

        bool subjectMarker = HasSubjectSpamMarker(mailData.Subject);

        if (spamJudged)
        {
            yield return new AnalysisFinding(
                RuleId: Id,
                Severity: FindingSeverity.Caution,
                Title: "メールサーバーが迷惑メールと判定しています",
                Description:
                    "このメールには、受信側のメールサーバー(SpamAssassin等)が付けた迷惑メール判定があります。"
                    + "迷惑メール判定は広告や不審なメール全般を対象にしたもので、フィッシングやなりすましの有無とは別の情報です。"
                    + "この情報だけでフィッシングやなりすましと断定するものではありません。",
                Evidence: BuildHeaderEvidence(flags, statuses, subjectMarker),
                Category: RuleCategory);
            // Stops here so a spam verdict is never followed by a subject-marker finding for the
            // same mail.
            yield break;
        }

        // The header saying no outranks the subject marker. The finding is only Info, so
        // IsFloorOnlyFinding and the classification ignore it.
        if (subjectMarker && ham)
        {
            yield return new AnalysisFinding(
                RuleId: Id,
                Severity: FindingSeverity.Info,
                Title: "件名にSPAM表記がありますが、メールサーバーの判定ヘッダーは「迷惑メールではない」です",
                Description:
                    "件名の先頭にSPAMの表記がありますが、メールに付いている判定ヘッダーは迷惑メールではないことを示しています。"
                    + "表記は別のメールソフトや転送元が付けた可能性があります。この情報では注意度を変更していません。",
                Evidence: BuildHeaderEvidence(flags, statuses, subjectMarker: true),
                Category: RuleCategory);
            yield break;
        }

        // Reached when the headers are absent or hold values that match neither yes nor no; HasAny
        // tells these two cases apart in the evidence.
        if (subjectMarker)
        {
            yield return new AnalysisFinding(
                RuleId: Id,
                Severity: FindingSeverity.Caution,
                Title: "件名にSPAM表記があります",
                Description:
                    "件名の先頭にSPAMの表記があります。メールソフトやメールサーバーが付けた表記の可能性がありますが、"
                    + "迷惑メールの判定ヘッダーは確認できないため、メールサーバーの判定とは断定できません。"
                    + "この情報だけでフィッシングやなりすましと断定するものではありません。",
                Evidence: "件名の先頭にSPAM表記: あり / 判定ヘッダー(X-Spam-Flag・X-Spam-Status): "
                          + (mailData.ServerSpam.HasAny ? "値を解釈できません" : "なし"),
                Category: RuleCategory);
        }
    }

    private static bool Matches(Regex pattern, string value)
    {
        try
        {
            return pattern.IsMatch(value);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static string BuildHeaderEvidence(
        IReadOnlyList<string> flags,
        IReadOnlyList<string> statuses,
        bool subjectMarker)
    {
        List<string> parts = [];

        if (flags.Count > 0)
        {
            parts.Add("X-Spam-Flag: " + string.Join(" | ", flags.Select(v => Clip(v, 40))));
        }

        if (statuses.Count > 0)
        {
            parts.Add("X-Spam-Status: " + string.Join(" | ", statuses.Select(v => Clip(v, 80))));

            // Takes the first status value that carries a score, and separately the first that
            // carries required, so the two numbers can come from different header values.
            string? score = statuses.Select(v => Capture(ScorePattern, v)).FirstOrDefault(v => v != null);
            string? required = statuses.Select(v => Capture(RequiredPattern, v)).FirstOrDefault(v => v != null);
            if (score != null)
            {
                // For example, score=6.2 and required=5.0 give スコア 6.2(しきい値 5.0); a required value
                // without a score is dropped.
                parts.Add($"スコア {score}" + (required != null ? $"(しきい値 {required})" : ""));
            }
        }

        parts.Add("件名にSPAM表記: " + (subjectMarker ? "あり" : "なし"));

        return string.Join(" / ", parts);
    }

    private static string? Capture(Regex pattern, string value)
    {
        try
        {
            Match match = pattern.Match(value);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    private static string Clip(string value, int max)
    {
        string normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces before clipping. For example, a 100-character status clipped
        // at 80 keeps its first 80 characters and gets an ellipsis appended.
        return normalized.Length <= max ? normalized : normalized[..max] + "…";
    }
}
