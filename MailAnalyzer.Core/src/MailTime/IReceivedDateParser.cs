namespace MailAnalyzer.Core.MailTime;

/// <summary>
/// 受領根拠の Received ヘッダーに含まれる日時文字列の解析契約。
/// MailAnalyzer.Core は外部パッケージを直接参照しない設計原則があるため、実装は
/// MimeKit 連携プロジェクト(MailAnalyzer.Readers.Eml)側の役割とする。
/// </summary>
public interface IReceivedDateParser
{
    /// <summary>
    /// Returns false instead of throwing when dateText cannot be parsed.
    /// </summary>
    bool TryParse(string dateText, out DateTimeOffset value);
}
