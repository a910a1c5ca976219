using MailAnalyzer.Core.Terms;

namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 同意窓に載せる利用条件の要約・理由表示。
/// </summary>
public static class TermsSummary
{
    /// <summary>
    /// BuildBody prefixes each item with "・" and separates items with a blank line, then adds
    /// Footer after one more blank line. ReasonNotice returns null for FirstConsent and for unknown
    /// reasons, and null means no notice is shown.
    /// </summary>
    public const string Heading = "ご利用の前にご確認ください";

    /// <summary>
    /// 要約の下に添える案内。利用条件全文・第三者ソフトウェアのライセンス原文の確認経路を同意前から知らせる。
    /// </summary>
    public const string Footer = "利用条件の全文と、第三者ソフトウェアのライセンスは、下のボタンからいつでも確認できます。";

    /// <summary>
    /// 要約の各項。一文に一事実。
    /// </summary>
    public static IReadOnlyList<string> Items { get; } = new[]
    {
        "本ツールは、不審メールかどうかを見極めるための判断の材料を表示するものです。",
        "解析結果は、メールが安全であること、または危険であることを保証するものではありません。",
        "誤検知(問題のないメールを注意と表示すること)や、見逃し(注意が必要なメールを表示しないこと)が起こることがあります。",
        "メールへの返信、メール内のURLへのアクセス、添付ファイルを開く・実行するなどの操作は、利用者ご自身の判断で行ってください。",
        "すべてのWindows環境での動作を保証するものではありません。",
        "法令上認められる範囲で、提供者(株式会社Contoso)の責任が制限される場合があります。",
        "解析するメールの内容や解析履歴を、提供者(Contoso)へ送信することはありません。",
        "新しいバージョンの有無を確認するため、同意後に、提供者の公式サイト(contoso.example)へ通信します。この通信に、メールの内容や解析履歴は含まれません。",
    };

    /// <summary>
    /// 同意窓に載せる本文。要約と、下に添える案内(<see cref="Footer"/>)を含める。
    /// </summary>
    public static string BuildBody() =>
        string.Join("\r\n\r\n", Items.Select(item => $"・{item}")) + "\r\n\r\n" + Footer;

    /// <summary>
    /// 規約の提示理由を同意窓に載せる。未同意・規約改定で同じ窓に集約する。
    /// </summary>
    public static string? ReasonNotice(TermsConsentReason reason, TermsVersion version)
        => reason switch
        {
            TermsConsentReason.FirstConsent => null,
            TermsConsentReason.PreviousConsentUnusable => "前回の同意情報を確認できなかったため、改めて同意をお願いします。",
            TermsConsentReason.MajorVersionChanged => $"利用条件が更新されました(規約バージョン {version})。内容をご確認のうえ、改めて同意をお願いします。",
            _ => null,
        };
}
