/*
 * This boundary takes a raw URL string for ad links, unlike the update opener, which takes a Uri.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>外部URL(広告リンク)を開く境界。テストは偽物、本番は既定ブラウザ。</summary>
public interface IExternalUrlOpener
{
    void Open(string url);
}
