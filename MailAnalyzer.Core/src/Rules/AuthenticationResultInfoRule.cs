/*
 * Turns the mail's SPF and DKIM results into one Info finding in the Auth category, recording them
 * without judging them.
 */
using MailAnalyzer.Core.Abstractions;
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Rules;

/// <summary>
/// レイヤー1: Authentication-Results相当の情報として、SPF/DKIMの結果をそのまま記録として残す。
/// 値は記録されるにとどめ、それ単独では脅威として扱わない(誤検知防止)。他の判定(レイヤー2/3)の確度を補強する材料として利用する。
/// </summary>
public sealed class AuthenticationResultInfoRule : IAnalysisRule
{
    public const string Id = "AUTH_RESULT_INFO";

    public IEnumerable<AnalysisFinding> Evaluate(CommonMailData mailData, CompanyProfile companyProfile)
    {
        // The finding is skipped only when both results are null; if one is known, the other
        // appears with the fallback text in the evidence.
        if (mailData.SpfResult is null && mailData.DkimResult is null)
        {
            yield break;
        }

        yield return new AnalysisFinding(
            Id,
            FindingSeverity.Info,
            "送信認証情報(SPF/DKIM)",
            "ヘッダーに記載された未検証の送信認証情報です。PASSであっても安全性を保証するものではありません(送信者自身が管理するドメインでも認証が通ることがあるため)。また、複数の中継サーバーがそれぞれAuthentication-Resultsを追記している場合、ここに表示される値は最初に見つかったものであり、最終的な配送時点の判定と一致するとは限りません。",
            $"SPF = {mailData.SpfResult ?? "不明"} / DKIM = {mailData.DkimResult ?? "不明"}",
            "Auth");
    }
}
