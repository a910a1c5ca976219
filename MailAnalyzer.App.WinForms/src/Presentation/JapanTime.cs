/*
 * Formats mail timestamps as UTC+9 text for display, and uses a fixed unknown label when there is
 * no value. The MailTimestamp overload delegates to the nullable overload and adds the
 * received-record marker only for times taken from a trusted received header.
 */
using MailAnalyzer.Core.MailTime;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>画面表示は日本時間に統一し、原文は詳細画面に残す。</summary>
public static class JapanTime
{
    /// <summary>
    /// The offset is fixed with no seasonal shift, so 15:30 UTC is shown as 00:30 on the next day.
    /// </summary>
    public static readonly TimeSpan Offset = TimeSpan.FromHours(9);

    // 取れなかった日時は推定の受信時刻で代用しない。
    public const string UnknownLabel = "(日時不明)";

    // 取れなかった代わりに受信記録を表示したときは、その旨を注記する。
    public const string ReceivedRecordSuffix = "（受信記録）";

    public static string Format(DateTimeOffset? value, string format = "yyyy/MM/dd HH:mm") =>
        value is { } timestamp ? timestamp.ToOffset(Offset).ToString(format) : UnknownLabel;

    /// <summary>優先付きの日時をそのまま使う。受信記録(Received)由来の推定日時には注記を添え、推定でも (日時不明) に落とさない。</summary>
    public static string Format(MailTimestamp timestamp, string format = "yyyy/MM/dd HH:mm")
    {
        if (timestamp.Value is not { } value)
        {
            return UnknownLabel;
        }

        return Format(value, format) + (timestamp.Source == MailTimestampSource.TrustedReceivedHeader ? ReceivedRecordSuffix : "");
    }
}
