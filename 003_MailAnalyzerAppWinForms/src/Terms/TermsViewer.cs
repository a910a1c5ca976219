using System.Windows.Forms;

namespace MailAnalyzer.App.WinForms.Terms;

public enum TermsViewerEntryKind { Terms, ThirdPartyNotices, License }

public enum TermsViewerContentStatus
{
    /// <summary>
    /// Ok is the default (0). Every other member names why the content is unavailable.
    /// </summary>
    Ok,
    NotFound,
    TooLarge,
    Unreadable,
    InvalidEncoding,
    UnsafePath,
    NotAvailable
}
