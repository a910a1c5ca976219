namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>広告帯の配置。帯は右端に寄せ、幅が足りなければ小さく、さらに足りなければ出さない。</summary>
/// <param name="Mode">表示モード。</param>
/// <param name="Width">帯の幅(px)。Hidden では 0。</param>
/// <param name="Height">帯の高さ(px)。Hidden では 0。</param>
public sealed record AdBannerLayout(AdBannerMode Mode, int Width, int Height);

/// <summary>広告帯に載せる宣伝の内容(リンク先・ツールチップ・開けなかったときの文言)と配置の決め方。</summary>
public static class TaltaRoPromotion
{
    public const string Url = "https://promotion.example/";

    public const string ToolTip = "公式サイトを既定のブラウザで開きます";

    public const string OpenFailedMessage = "ブラウザを開けませんでした。次のアドレスを直接ご覧ください。\n" + Url;

    /// <summary>96dpi で高さ 36px。Full はキャッチコピーまで、Compact は名前と「詳しく見る」まで。</summary>
    private const int BaseHeight = 36;
    private const int FullWidth = 460;
    private const int CompactWidth = 230;
    private const int MinHeight = 24;

    /// <param name="clientWidth">コントロールの幅(px)。</param>
    /// <param name="clientHeight">コントロールの高さ(px)。</param>
    /// <param name="scale">DPI の倍率(96dpi で 1)。</param>
    public static AdBannerLayout Layout(int clientWidth, int clientHeight, float scale)
    {
        var height = Math.Min(clientHeight, (int)Math.Round(BaseHeight * scale));
        var compact = (int)Math.Round(CompactWidth * scale);
        var full = (int)Math.Round(FullWidth * scale);
        if (height < (int)Math.Round(MinHeight * scale) || clientWidth < compact)
        {
            return new AdBannerLayout(AdBannerMode.Hidden, 0, 0);
        }

        return clientWidth >= full
            ? new AdBannerLayout(AdBannerMode.Full, full, height)
            : new AdBannerLayout(AdBannerMode.Compact, compact, height);
    }
}
