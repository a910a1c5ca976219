/*
 * Shows a document window with titles on the left and the chosen document's text on the right. The
 * catalog supplies the entries, and each entry's Load returns a TermsViewerContent that holds
 * either the text (status Ok) or a failure status with a message. Choosing a title calls
 * ShowEntry, which loads the entry again on every change and shows the text or the message in the
 * read-only box. The constructor attaches the handler before it sets the first selection, so the
 * initial document is loaded through that same handler.
 */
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

/// <summary>
/// 表示窓に出す文書の中身。読めたときは本文、読めなかったときは理由の文言を持つ。
/// </summary>
public sealed class TermsViewerContent
{
    /// <summary>
    /// Only Ok and Fail call this, so Text is set only for Ok and Message only for a failure
    /// status.
    /// </summary>
    private TermsViewerContent(TermsViewerContentStatus status, string? text, string? message)
    {
        Status = status;
        Text = text;
        Message = message;
    }

    public TermsViewerContentStatus Status { get; }

    /// <summary>表示する本文。Ok のときだけ値がある。</summary>
    public string? Text { get; }

    /// <summary>読めなかった理由。Ok のときは null。</summary>
    public string? Message { get; }

    public static TermsViewerContent Ok(string text) => new(TermsViewerContentStatus.Ok, text, null);

    public static TermsViewerContent Fail(TermsViewerContentStatus status, string message) => new(status, null, message);
}

/// <summary>
/// 利用条件・権利表示・ライセンス原文の表示窓。左の一覧で選んだ文書を、右の読み取り専用の欄に出す。
/// </summary>
public sealed class TermsViewerDialog : Form
{
    private readonly TermsViewerCatalog _catalog;
    private readonly ListBox _entries = new() { Dock = DockStyle.Left, Width = 300, IntegralHeight = false };
    private readonly TextBox _text = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = true,
    };

    public TermsViewerDialog(TermsViewerCatalog catalog, TermsViewerEntryKind initialKind)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Text = "利用条件・ライセンス";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(960, 640);
        MinimizeBox = false;
        ShowInTaskbar = false;

        var close = new Button { Text = "閉じる", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 32 };
        AcceptButton = close;
        CancelButton = close;
        // Docking follows the order of Controls, last added first, so the button takes the bottom
        // edge, the list the left side, and the text box fills what is left.
        Controls.Add(_text);
        Controls.Add(_entries);
        Controls.Add(close);

        foreach (var entry in _catalog.Entries)
        {
            _entries.Items.Add(entry.Title);
        }

        _entries.SelectedIndexChanged += (_, _) => ShowEntry(_entries.SelectedIndex);
        // An empty catalog sets no selection, so the text box stays empty.
        if (_catalog.Entries.Count > 0)
        {
            _entries.SelectedIndex = _catalog.IndexOf(initialKind);
        }
    }

    /// <summary>選ばれた文書をその都度読み込む。読めないときは理由の文言を出す。</summary>
    private void ShowEntry(int index)
    {
        // SelectedIndex is -1 when nothing is selected, so that case and any index outside the
        // catalog do nothing.
        if (index < 0 || index >= _catalog.Entries.Count)
        {
            return;
        }

        var content = _catalog.Entries[index].Load();
        _text.Text = content.Status == TermsViewerContentStatus.Ok ? content.Text : content.Message;
        // Puts the caret at the start of the newly shown text.
        _text.SelectionStart = 0;
    }
}
