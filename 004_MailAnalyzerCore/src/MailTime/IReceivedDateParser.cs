namespace MailAnalyzer.Core.MailTime;

/// <summary>Received ヘッダの日時部分を解釈する。</summary>
public interface IReceivedDateParser
{
    /// <summary>
    /// Returns false when the text cannot be read; value is not meaningful in that case.
    /// </summary>
    bool TryParse(string dateText, out DateTimeOffset value);
}
