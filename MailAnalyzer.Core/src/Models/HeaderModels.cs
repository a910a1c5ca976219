/*
 * Holds a parsed mail address and the final analysis outcome, whose static factories tie each
 * status to whether a result and a message come with it. Success carries a result and no message.
 * PartialSuccess and InputParseFailed require both. NotFound and Unsupported carry only a message,
 * with a null result. InternalError takes a message and an optional result that defaults to null.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>
/// DisplayName is nullable while Address is not, so an entry can exist with only an address.
/// </summary>
public sealed record MailAddressInfo(
    string? DisplayName,
    string Address)
{
}
/// <summary>
/// メール解析の最終結果。
/// </summary>
/// <param name="Status">解析結果ステータス。</param>
/// <param name="Result">解析済みメールDTO。</param>
/// <param name="Message">補足メッセージ。</param>
public sealed record MailAnalysisOutcome(
    MailAnalysisStatus Status,
    AnalysisResult? Result,
    string? Message)
{
    /// <summary>
    /// 全項目解析成功の結果を生成します。
    /// </summary>
    /// <param name="result">解析結果データ。</param>
    /// <returns>成功の結果。</returns>
    public static MailAnalysisOutcome Success(AnalysisResult result) =>
        new(MailAnalysisStatus.Success, result, null);

    /// <summary>
    /// 一部の項目のみ解析できた状態の結果を生成します。
    /// </summary>
    public static MailAnalysisOutcome PartialSuccess(AnalysisResult result, string message) =>
        new(MailAnalysisStatus.PartialSuccess, result, message);

    /// <summary>
    /// 入力の解析に失敗した場合の結果を生成します。
    /// </summary>
    public static MailAnalysisOutcome InputParseFailed(
        AnalysisResult result, string message) =>
        new(MailAnalysisStatus.InputParseFailed, result, message);

    /// <summary>
    /// 対象ファイルが見つからない場合の結果を生成します。
    /// </summary>
    public static MailAnalysisOutcome NotFound(string message) =>
        new(MailAnalysisStatus.FileNotFound, null, message);

    /// <summary>
    /// 形式非対応の場合の結果を生成します。
    /// </summary>
    public static MailAnalysisOutcome Unsupported(string message) =>
        new(MailAnalysisStatus.UnsupportedFormat, null, message);

    /// <summary>
    /// 処理中の例外などの場合の結果を生成します。
    /// </summary>
    public static MailAnalysisOutcome InternalError(
        string message, AnalysisResult? result = null) =>
        new(MailAnalysisStatus.InternalError, result, message);
}
