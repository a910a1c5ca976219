using System.Diagnostics;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>既定のブラウザで URL を開く(シェル実行の Process.Start)。広告帯と更新通知のリンクの両方に使う。</summary>
public sealed class ProcessUrlOpener : IExternalUrlOpener, IUpdateLinkOpener
{
    public void Open(Uri url) => Open(url.AbsoluteUri);

    public void Open(string url)
    {
        // Mono 6.8's shell execute does not hand a URL to the desktop's opener, so outside Windows
        // the desktop opener (xdg-open from PATH) is started with the URL itself.
        var startInfo = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(url) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false };
        using var process = Process.Start(startInfo);
    }
}
