using System.Text;
using MailAnalyzer.Core.Campaigns;
using MailAnalyzer.Core.Campaigns.Relation;
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>
/// 詳細の「過去メール候補」タブの見出しと本文。解析履歴への保存、候補検索、関連評価の結果から組み立てる。
/// どの結果も null は「実施していない」を表す。
/// </summary>
public static class CampaignCandidatePresenter
{
    private const string BaseTitle = "過去メール候補";

    /// <summary>検索が完了し候補があるときだけ件数を添える。</summary>
    public static string TabTitle(CampaignCandidateSearchResult? candidate) =>
        candidate is { Status: CampaignCandidateSearchStatus.Completed, QualifiedCandidateCount: > 0 }
            ? $"{BaseTitle} ({candidate.QualifiedCandidateCount})"
            : BaseTitle;

    /// <param name="historyEnabled">解析履歴DBと候補検索の両方が使えるか。</param>
    public static string Details(
        bool historyEnabled,
        AnalysisHistoryRecordResult? history,
        CampaignCandidateSearchResult? candidate,
        CampaignRelationBatch? relation)
    {
        if (!historyEnabled)
        {
            return "解析履歴DBを使用していないため、過去メール候補は検索していません。";
        }

        switch (history?.Status)
        {
            case null:
                return "このメールは解析履歴に保存されていないため、過去メール候補は検索していません。";
            case AnalysisHistoryRecordStatus.NotEligible:
                return "解析できなかったメールは解析履歴に保存しないため、過去メール候補は検索していません。";
            case AnalysisHistoryRecordStatus.Failed:
                return "解析履歴DBへの保存に失敗したため、過去メール候補を検索できませんでした。";
        }

        if (candidate is null)
        {
            return "過去メール候補の検索は行われていません。";
        }

        if (candidate.Status != CampaignCandidateSearchStatus.Completed)
        {
            return "過去メール候補の検索に失敗しました(" + candidate.Status + ")。";
        }

        var text = new StringBuilder();
        if (candidate.Candidates.Count == 0)
        {
            text.Append("共通する特徴を持つ過去のメールは見つかりませんでした。");
        }
        else
        {
            text.Append($"共通する特徴を持つ過去のメール: {candidate.QualifiedCandidateCount}件\r\n");
        }

        if (candidate.ExcludedSameMailCount > 0)
        {
            text.Append($"\r\n(同じメールの別ファイル {candidate.ExcludedSameMailCount}件は候補から除いています)\r\n");
        }

        foreach (var c in candidate.Candidates)
        {
            text.Append("\r\n■ ").Append(JapanTime.Format(c.MailDate)).Append("  ").Append(c.FromAddress ?? "(差出人不明)")
                .Append("\r\n   件名: ").Append(c.Subject ?? "(件名なし)")
                .Append("\r\n   共通する特徴: ")
                .Append(string.Join(" / ", c.Evidence.Select(e => CampaignEvidenceLabels.DisplayLabel(e.Type) + " = " + (e.CandidateValue ?? e.ComparisonKey))));

            var evaluation = relation?.Find(c.CandidateMailId);
            if (evaluation?.Result is { } result)
            {
                text.Append("\r\n   関連度: ").Append(LevelLabel(result.Level))
                    .Append(result.MatchedRuleName is null ? "" : $" (規則: {result.MatchedRuleName})");
                if (result.StrengtheningEvidence.Count > 0)
                {
                    text.Append("\r\n   関連の根拠: ")
                        .Append(string.Join(" / ", result.StrengtheningEvidence.Select(e => $"{e.Kind}({e.Strength})")));
                }
            }
            else if (evaluation is not null)
            {
                text.Append("\r\n   関連度: 評価できませんでした(").Append(evaluation.FailureReason).Append(')');
            }

            text.Append("\r\n");
        }

        return text.ToString();
    }

    private static string LevelLabel(RelationLevel level) => level switch
    {
        RelationLevel.High => "高",
        RelationLevel.Medium => "中",
        RelationLevel.Low => "低",
        _ => "根拠不足",
    };
}
