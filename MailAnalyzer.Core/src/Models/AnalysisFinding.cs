namespace MailAnalyzer.Core.Models;

/// <summary>
/// ルール単位の判定結果。
/// 観点（RiskCategory）・補助属性（ImpactGroup）・素点（ScorePoints）の3軸で
/// スコア加算に参加させる。
/// </summary>
public sealed record AnalysisFinding(
    string RuleId,
    FindingSeverity Severity,
    string Title,
    string Description,
    string Evidence,
    string Category,
    string? ImpactGroup = null,
    RiskCategory? ScoreCategory = null,
    int ScorePoints = 0,
    string? TargetName = null);
