/*
 * Takes an optional owner window, and the signature allows null.
 */
namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>利用規約ビュアーを開く境界。テストは偽物を使い、実際のビュアー(別Form)は起動しない。</summary>
public interface ITermsViewerOpener
{
    void Open(IWin32Window? owner);
}
