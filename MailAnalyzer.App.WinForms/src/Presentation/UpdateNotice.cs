/*
 * Holds an update notice and derives its display strings from Kind and LatestVersion. Critical
 * selects the critical chip and wording, and any other kind selects the normal ones, so version
 * 2.1 gives the short text "Ver.2.1 公開". OpenFailedMessage re-checks the URL with UpdateLinkPolicy
 * and appends it on a new line only if it passes.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>起動時更新確認で見つかった更新お知らせ。URLはhttps検証済みでのみ作る。</summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, Version LatestVersion, Uri Url)
{
    public const string NormalChip = "更新";
    public const string CriticalChip = "重要";
    public const string MoreLabel = "確認する ›";

    // 文言は本アプリの製品名で固定する。
    public string Chip => Kind == UpdateNoticeKind.Critical ? CriticalChip : NormalChip;

    public string FullText =>
        Kind == UpdateNoticeKind.Critical
            ? $"不審メールチェック Ver.{LatestVersion} 重要な更新"
            : $"不審メールチェック Ver.{LatestVersion} 公開";

    public string ShortText =>
        Kind == UpdateNoticeKind.Critical ? $"Ver.{LatestVersion} 重要な更新" : $"Ver.{LatestVersion} 公開";

    public string AccessibleName => FullText + "。クリックすると公式のダウンロードページを既定のブラウザで開きます";

    /// <summary>ブラウザを開けなかったとき。公式URLをメッセージへ出してよいかは、検証済みの値だけに限る。</summary>
    public static string OpenFailedMessage(Uri url) =>
        "ブラウザを開けませんでした。お手数ですが、ブラウザで公式サイトのダウンロードページを開いてください。"
        + (url is not null && UpdateLinkPolicy.IsAllowed(url) ? "\r\n" + url.AbsoluteUri : "");
}
