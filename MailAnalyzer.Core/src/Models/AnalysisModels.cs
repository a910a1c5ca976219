namespace MailAnalyzer.Core.Models;

/// <summary>
/// メール本文アナライザが返す本文分割結果を表します。
/// </summary>
/// <param name="MainBodyText">署名を除く本文。</param>
/// <param name="SignatureText">署名として分離した本文。</param>
/// <param name="QuotedOrForwardedText">引用・転送本文。</param>
/// <param name="SignatureConfidence">署名判定の確信度。</param>
public sealed record MailBodySections(
    string? MainBodyText,
    string? SignatureText,
    string? QuotedOrForwardedText,
    SignatureConfidence SignatureConfidence);

/// <summary>
/// 解析時に検出された警告。
/// </summary>
/// <param name="Code">警告コード。</param>
/// <param name="Message">警告メッセージ。</param>
/// <param name="Severity">警告の深刻度。</param>
/// <param name="Field">対象フィールド。</param>
/// <param name="IndicatesIncompleteAnalysis">解析が不完全になる警告かどうか。</param>
public sealed record ParseWarning(
    string Code,
    string Message,
    ParseWarningSeverity Severity,
    string? Field = null,
    bool IndicatesIncompleteAnalysis = false)
{
}

/// <summary>
/// リスクスコアを表します。
/// </summary>
/// <param name="CategoryPoints">カテゴリごとのスコア。</param>
/// <param name="Total">合計スコア。</param>
public sealed record RiskScore(
    IReadOnlyDictionary<RiskCategory, int> CategoryPoints,
    int Total)
{
}

/// <summary>
/// サーバのスパム判定結果（X-Spam フラグ / X-Spam-Status ヘッダ）を表します。
/// </summary>
/// <param name="FlagValues">X-Spam フラグヘッダの値。</param>
/// <param name="StatusValues">X-Spam-Status ヘッダの値。</param>
public sealed record ServerSpamHeaders(
    IReadOnlyList<string> FlagValues,
    IReadOnlyList<string> StatusValues)
{
    /// <summary>
    /// Shared value for mail with neither header, on which HasAny is false. Record equality
    /// compares the two lists by reference, so a result built from other empty lists does not equal
    /// None; check HasAny instead.
    /// </summary>
    public static ServerSpamHeaders None { get; } =
        new(Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// Counts entries, not their content, so a list holding only an empty string still makes this
    /// true.
    /// </summary>
    public bool HasAny => FlagValues.Count > 0 || StatusValues.Count > 0;
}
