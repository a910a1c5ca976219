/*
 * Chooses one timestamp for a message: the Date header when present, otherwise the date in the
 * first Received header, accepted only when its by-host is trusted. Each failure returns a
 * value-less timestamp carrying a reason instead of throwing.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// メールデータから採用されるメール時刻を決定する処理。
/// 決定の優先順位は「Date ヘッダー → 信頼済み受信サーバーが付けた最新の Received ヘッダー」。
/// </summary>
public sealed class MailTimestampResolver
{
    private readonly TrustedReceivingHosts _trustedHosts;
    private readonly IReceivedDateParser? _dateParser;

    public MailTimestampResolver(TrustedReceivingHosts? trustedHosts, IReceivedDateParser? dateParser)
    {
        // A null host list becomes the shared empty set, so Resolve reports
        // TrustedHostsNotConfigured whenever it reaches the Received fallback.
        _trustedHosts = trustedHosts ?? TrustedReceivingHosts.Empty;
        _dateParser = dateParser;
    }

    /// <summary>
    /// Date ヘッダーだけを使う解決器。Received ヘッダーからの補完は行わない。
    /// </summary>
    public static MailTimestampResolver DateHeaderOnly { get; } = new(TrustedReceivingHosts.Empty, null);

    public MailTimestamp Resolve(CommonMailData mailData)
    {
        ArgumentNullException.ThrowIfNull(mailData);

        if (mailData.Date is DateTimeOffset headerDate)
        {
            return new MailTimestamp(headerDate, MailTimestampSource.DateHeader);
        }

        // This runs before the configuration check, so DateHeaderOnly still reports
        // NoReceivedHeader for a message without Received headers.
        if (mailData.ReceivedHeaders.Count == 0)
        {
            return Unknown(MailTimestampUnavailableReason.NoReceivedHeader);
        }

        if (_trustedHosts.IsEmpty || _dateParser is null)
        {
            return Unknown(MailTimestampUnavailableReason.TrustedHostsNotConfigured);
        }

        // Only index 0 is examined; later Received headers are never consulted.
        var info = ReceivedHeaderParser.Parse(mailData.ReceivedHeaders[0], _dateParser);
        // A missing by-host is not treated as untrusted here; such results never have Parsed
        // status and end as ReceivedHeaderUnparseable below.
        if (info.ByHost is not null && !_trustedHosts.IsTrusted(info.ByHost))
        {
            return Unknown(MailTimestampUnavailableReason.UntrustedReceivingHost);
        }

        if (info.Status != ReceivedHeaderParseStatus.Parsed || info.Date is null)
        {
            return Unknown(MailTimestampUnavailableReason.ReceivedHeaderUnparseable);
        }

        return new MailTimestamp(info.Date, MailTimestampSource.TrustedReceivedHeader, info.ByHost);
    }

    private static MailTimestamp Unknown(MailTimestampUnavailableReason reason) =>
        new(null, MailTimestampSource.Unknown, null, reason);
}
