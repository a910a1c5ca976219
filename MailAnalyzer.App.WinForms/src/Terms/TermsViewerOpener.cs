/*
 * Opens the document viewer as a modal dialog with the terms entry selected, owned by the given
 * window when one is passed, and disposes the dialog once it closes.
 */
namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 利用条件を選んだ状態で文書表示窓を開く。
/// </summary>
public sealed class TermsViewerOpener : ITermsViewerOpener
{
    private readonly TermsViewerCatalog _catalog;

    public TermsViewerOpener(TermsViewerCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public void Open(IWin32Window? owner)
    {
        // The using declaration disposes the dialog after ShowDialog returns, whichever branch
        // ran.
        using var dialog = new TermsViewerDialog(_catalog, TermsViewerEntryKind.Terms);
        if (owner is null)
        {
            dialog.ShowDialog();
        }
        else
        {
            dialog.ShowDialog(owner);
        }
    }
}
