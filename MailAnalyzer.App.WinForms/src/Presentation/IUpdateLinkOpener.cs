/*
 * This update-link opener takes a Uri, and ValidatedUpdateLinkOpener wraps one to enforce
 * UpdateLinkPolicy first.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>更新通知のリンクを開く境界。テストは偽物、本番は許可URL検証済みの既定ブラウザ。</summary>
public interface IUpdateLinkOpener
{
    void Open(Uri url);
}
