/*
 * Shows a fixed-size dialog asking how to export mail to Excel: append to an existing file, create
 * a new file, or cancel. CreateChoiceButton builds each choice button with a gray description
 * label beneath it. Clicking a choice stores it in SelectedChoice, sets DialogResult to OK and
 * closes. The cancel button stores Cancel instead.
 */
namespace MailAnalyzer.App.WinForms;

/// <summary>
/// Excelへの出力方法(追加先の選択)を選ばせるダイアログ。
/// </summary>
public sealed class ExportMethodDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// ユーザーが選んだ出力方法。OK(追録)なら <see cref="ExportMethodChoice.AppendToExisting"/> など、
    /// キャンセル(DialogResult.Cancel を返した)なら <see cref="ExportMethodChoice.Cancel"/>。
    /// </summary>
    public ExportMethodChoice SelectedChoice { get; private set; }

    public ExportMethodDialog()
    {
        this.Text = "Excelへの出力方法を選択";
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.MinimizeBox = false;
        this.MaximizeBox = false;
        this.ShowInTaskbar = false;
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        this.ClientSize = new System.Drawing.Size(440, 230);

        var lblHeading = new System.Windows.Forms.Label
        {
            Text = "Excelへの出力方法を選択してください。",
            Location = new System.Drawing.Point(16, 16),
            Size = new System.Drawing.Size(408, 24),
            Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold),
        };

        // The & marks the Alt+A and Alt+N access keys. Buttons sit 60 px apart, so each 32 px
        // button and the 20 px label under it fit before the next button.
        var btnAppend = this.CreateChoiceButton(
            buttonText: "既存ファイルに追加(&A)",
            description: "既存の解析Excelに今回のメールを追加します。",
            location: new System.Drawing.Point(16, 56),
            choice: ExportMethodChoice.AppendToExisting
        );

        var btnCreateNew = this.CreateChoiceButton(
            buttonText: "新規ファイルを作成(&N)",
            description: "空の解析Excelを新しく作成し、今回のメールを出力します。",
            location: new System.Drawing.Point(16, 116),
            choice: ExportMethodChoice.CreateNew
        );

        var btnCancel = new System.Windows.Forms.Button
        {
            Text = "キャンセル",
            Location = new System.Drawing.Point(16, 176),
            Size = new System.Drawing.Size(120, 32),
            DialogResult = System.Windows.Forms.DialogResult.Cancel,
        };
        // This runs on a click and on the Esc key, because the button is also the form's
        // CancelButton. Closing from the title bar skips it and leaves SelectedChoice at its
        // default.
        btnCancel.Click += (_, _) =>
        {
            this.SelectedChoice = ExportMethodChoice.Cancel;
            this.Close();
        };

        this.Controls.Add(lblHeading);
        this.Controls.Add(btnAppend);
        this.Controls.Add(btnCreateNew);
        this.Controls.Add(btnCancel);

        // With no accept button, Enter never picks an export method by itself; it only presses
        // whichever button has focus.
        this.AcceptButton = null;
        this.CancelButton = btnCancel;
    }

    private System.Windows.Forms.Button CreateChoiceButton(string buttonText, string description,
        System.Drawing.Point location, ExportMethodChoice choice)
    {
        var button = new System.Windows.Forms.Button
        {
            Text = buttonText,
            Location = location,
            Size = new System.Drawing.Size(408, 32),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new System.Windows.Forms.Padding(8, 0, 0, 0),
        };
        button.Click += (_, _) =>
        {
            this.SelectedChoice = choice;
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();
        };

        var lblDescription = new System.Windows.Forms.Label
        {
            Text = description,
            Location = new System.Drawing.Point(location.X + 4, location.Y + 34),
            Size = new System.Drawing.Size(400, 20),
            ForeColor = System.Drawing.SystemColors.GrayText,
        };
        // The label is in the form's Controls but tied to the button's lifetime, so disposing the
        // button also disposes its description.
        button.Disposed += (_, _) => lblDescription.Dispose();

        this.Controls.Add(lblDescription);
        return button;
    }
}
