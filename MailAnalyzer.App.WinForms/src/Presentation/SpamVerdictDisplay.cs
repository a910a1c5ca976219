/*
 * Chooses the note shown for a caution result whose only non-Info findings are spam-verdict floor
 * findings. TryGet returns false for any other attention level, for any other non-Info finding, or
 * when there is no floor finding. Otherwise it picks the header note if any server flag or status
 * value says yes, and the subject-only note if none does.
 */
using System.Text.RegularExpressions;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.Rules;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>黄色の本文見出しを、根拠の強さに合わせて分ける。</summary>
public static class SpamVerdictDisplay
{
    // 黄色(警戒)には迷惑メール判定のほかにも理由があり得る。件名SPAM表記だけで
    // 断定しているように見える文言にならないよう、根拠の強さで文言を分ける。
    public const string AttentionLabel = "黄色（迷惑メール判定）";
    public const string HeaderNote = "メールのヘッダーに迷惑メール判定が記録されています。この情報だけでフィッシングやなりすましと断定するものではありません。";
    public const string SubjectOnlyNote = "件名にSPAM表記があります。メールサーバーによる判定かどうかは確認できません。";

    /// <summary>
    /// Matches a whole word, case-insensitively, after optional spaces: " YES, score=5" matches,
    /// but "yesterday" does not.
    /// </summary>
    private static readonly Regex Yes = new("^\\s*yes\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>黄色に迷惑メール確定の警告フロアがある場合のみ注記を返す。</summary>
    public static bool TryGet(AnalysisResult result, out string note)
    {
        note = "";
        if (result.AttentionLevel != AttentionLevel.Caution)
        {
            return false;
        }

        var spamFloor = false;
        foreach (var finding in result.Findings)
        {
            if (finding.Severity == FindingSeverity.Info)
            {
                continue;
            }
            if (!ServerSpamVerdictRule.IsFloorOnlyFinding(finding))
            {
                return false;
            }
            spamFloor = true;
        }

        // An empty or Info-only findings list reaches this point with no floor, so no note is
        // given.
        if (!spamFloor)
        {
            return false;
        }

        note = HeaderSaysSpam(result.MailData.ServerSpam) ? HeaderNote : SubjectOnlyNote;
        return true;
    }

    private static bool HeaderSaysSpam(ServerSpamHeaders h) =>
        h.FlagValues.Concat(h.StatusValues).Any(v =>
        {
            try
            {
                return Yes.IsMatch(v);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timed-out match counts as not spam, which falls back to the subject-only note.
                return false;
            }
        });
}
