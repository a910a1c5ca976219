using MailAnalyzer.Core.Terms;

namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 起動時の同意窓。利用条件の要約(<see cref="TermsSummary"/>)と提示の理由を出し、同意・同意しないを選ばせる。
/// 利用条件の全文とライセンスは文書表示窓で開ける。規約の不備・保存失敗は <see cref="IMessageDisplay"/> で知らせる。
/// </summary>
public sealed class TermsConsentPrompt : ITermsConsentPrompt
{
    private const string Caption = "不審メールチェック - 利用条件";

    private readonly string _documentsDirectory;
    private readonly IMessageDisplay _messages;

    public TermsConsentPrompt(string documentsDirectory, IMessageDisplay messages)
    {
        _documentsDirectory = documentsDirectory;
        _messages = messages ?? throw new ArgumentNullException(nameof(messages));
    }

    public TermsConsentDecision RequestConsent(TermsDocument document, TermsConsentReason reason)
    {
        using var form = new Form
        {
            Text = Caption,
            StartPosition = FormStartPosition.CenterScreen,
            Size = new Size(720, 560),
            MinimizeBox = false,
            MaximizeBox = false,
        };
        var notice = TermsSummary.ReasonNotice(reason, document.Version);
        var heading = new Label
        {
            Text = TermsSummary.Heading,
            Dock = DockStyle.Top,
            Height = 40,
            Font = new Font(form.Font.FontFamily, 13f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        var body = new TextBox
        {
            Text = (notice is null ? "" : notice + "\r\n\r\n") + TermsSummary.BuildBody(),
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        var agree = new Button { Text = "同意する", DialogResult = DialogResult.Yes, AutoSize = true };
        var decline = new Button { Text = "同意しない", DialogResult = DialogResult.No, AutoSize = true };
        var fullTerms = new Button { Text = "利用条件の全文…", AutoSize = true };
        var licenses = new Button { Text = "ライセンス…", AutoSize = true };
        var catalog = TermsViewerCatalog.Build(_documentsDirectory, document);
        fullTerms.Click += (_, _) => ShowViewer(form, catalog, TermsViewerEntryKind.Terms);
        licenses.Click += (_, _) => ShowViewer(form, catalog, TermsViewerEntryKind.ThirdPartyNotices);
        buttons.Controls.AddRange([agree, decline, licenses, fullTerms]);
        form.Controls.Add(body);
        form.Controls.Add(heading);
        form.Controls.Add(buttons);
        form.CancelButton = decline;
        form.ActiveControl = decline;

        // 窓を閉じた場合も同意しなかったものとして扱う。
        return form.ShowDialog() == DialogResult.Yes ? TermsConsentDecision.Agree : TermsConsentDecision.Decline;
    }

    public void ReportTermsError(TermsDocumentLoadResult error) =>
        _messages.Show(
            "利用条件のファイルを確認できないため、起動できません。\r\n" + error.Message + "\r\n\r\nプログラムを入れ直してください。",
            Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public TermsSaveFailureChoice ReportSaveFailure(TermsConsentSaveResult failure) =>
        _messages.Show(
            "同意の記録を保存できませんでした。\r\n" + failure.Message + "\r\n" + failure.Path + "\r\n\r\n再試行しますか?",
            Caption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry
            ? TermsSaveFailureChoice.Retry
            : TermsSaveFailureChoice.Exit;

    private static void ShowViewer(IWin32Window owner, TermsViewerCatalog catalog, TermsViewerEntryKind kind)
    {
        using var viewer = new TermsViewerDialog(catalog, kind);
        viewer.ShowDialog(owner);
    }
}

/// <summary>MessageBox で知らせる <see cref="IMessageDisplay"/>。</summary>
public sealed class MessageBoxDisplay : IMessageDisplay
{
    public DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        MessageBox.Show(text, caption, buttons, icon);
}
