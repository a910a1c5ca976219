/*
 * A decorator that re-runs UpdateLinkPolicy on every Open and throws ArgumentException for a
 * rejected URL, so the wrapped opener only ever receives allowed URLs.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>リンクを開く前に許可URLの方針を再確認する(入力の値を信じない)。</summary>
public sealed class ValidatedUpdateLinkOpener : IUpdateLinkOpener
{
    private readonly IUpdateLinkOpener _inner;

    public ValidatedUpdateLinkOpener(IUpdateLinkOpener inner) => _inner = inner ?? throw new ArgumentNullException(nameof(inner));

    public void Open(Uri url)
    {
        if (!UpdateLinkPolicy.IsAllowed(url))
        {
            throw new ArgumentException("更新通知から開けるのは、公式サイトのダウンロードページ(https://mailcheck.example/ 配下)だけです。", nameof(url));
        }

        _inner.Open(url);
    }
}
