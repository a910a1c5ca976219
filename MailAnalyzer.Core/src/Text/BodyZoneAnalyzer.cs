/*
 * Splits a raw mail body into the sender's own text, a signature and quoted or forwarded text. The
 * quote split runs first, so signature detection sees only the primary part.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Text;

/// <summary>
/// メール本文を「署名/連絡先」「引用/転送」「現在の送信者メッセージ」の3ゾーンに分割する。
/// 各ゾーンを独立に分析することで、被引用メール内の住所・URL・企業名がプライマリ発信者要因
/// に混入し誤検知する問題を抑止する。
/// </summary>
public static class BodyZoneAnalyzer
{
    public static MailBodySections Analyze(string? rawBody)
    {
        if (string.IsNullOrEmpty(rawBody))
        {
            // A null or empty body is passed through unchanged as the sender part.
            return new MailBodySections(rawBody, null, null, SignatureConfidence.None);
        }

        // 引用/転送を先に切り出し、現行発信部だけを対象に署名を検出する。
        var (primary, quoted) = QuotedTextStripper.SplitQuotedAndForwarded(rawBody);
        var (sender, signature, confidence) = SignatureDetector.Split(primary);

        return new MailBodySections(sender, signature, quoted, confidence);
    }
}
