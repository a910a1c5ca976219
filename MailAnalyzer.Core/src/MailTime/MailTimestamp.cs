namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// メール解析結果に含まれる時刻情報。
/// 時刻を決定できなかった場合は Value が null で、UnavailableReason に理由を持つ。
/// </summary>
public sealed record MailTimestamp(
    DateTimeOffset? Value,
    MailTimestampSource Source,
    string? ReceivedByHost = null,
    MailTimestampUnavailableReason UnavailableReason = MailTimestampUnavailableReason.None);
