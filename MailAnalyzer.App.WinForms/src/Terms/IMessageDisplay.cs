/*
 * Returns the DialogResult so that callers can branch on which button the user chose.
 */
namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>ネイティブのダイアログを表示する境界。テストではオーナー指定を含めて呼び出しを記録する。</summary>
public interface IMessageDisplay
{
    DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
}
