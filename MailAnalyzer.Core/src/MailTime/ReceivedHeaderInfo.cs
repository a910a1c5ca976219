namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// Received ヘッダーから抽出した "by" ホスト名と日時。
/// コメント部分は除去してから解析する。
/// </summary>
public sealed record ReceivedHeaderInfo(
    ReceivedHeaderParseStatus Status,
    string? ByHost,
    string? DateText,
    DateTimeOffset? Date);
