/*
 * Enumerations for choosing a mail timestamp: where the chosen time came from, why no time could
 * be chosen, and how each Received header was parsed.
 */
namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// メール時刻の出所。
/// </summary>
public enum MailTimestampSource
{
    /// <summary>
    /// DateHeader is the zero value, so an unset source reads as DateHeader rather than Unknown.
    /// </summary>
    DateHeader,
    TrustedReceivedHeader,
    Unknown,
}

/// <summary>メール時刻を決められない場合の理由。</summary>
public enum MailTimestampUnavailableReason
{
    /// <summary>
    /// None is the zero value and the default when no reason has been set.
    /// </summary>
    None,

    /// <summary>Received が 1 件もない。</summary>
    NoReceivedHeader,

    /// <summary>信頼する受信ホストが未設定。</summary>
    TrustedHostsNotConfigured,

    /// <summary>Received はあったが日時を解釈できない。</summary>
    ReceivedHeaderUnparseable,

    /// <summary>受信サーバとして信頼できないため採用しない。</summary>
    UntrustedReceivingHost,
}

/// <summary>Received 1本ごとの解釈状態。</summary>
public enum ReceivedHeaderParseStatus
{
    /// <summary>
    /// Parsed is zero; the other members name the step at which one header could not be read.
    /// </summary>
    Parsed,
    TooLong,
    ByHostUnavailable,
    DateMissing,
    DateUnparseable,
}
