using System.Diagnostics;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>既定のブラウザで URL を開く(シェル実行の Process.Start)。</summary>
public sealed class ProcessUrlOpener : IExternalUrlOpener
{
    public void Open(string url)
    {
        using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
