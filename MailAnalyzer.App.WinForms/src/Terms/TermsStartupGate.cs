/*
 * Bundles the startup consent check. TryCreate resolves the consent file location and, when one is
 * found, builds a store on that file and a TermsConsentGate that loads the terms through
 * LoadDocument. Callers then call Run and can read Document, which holds the most recently loaded
 * terms and stays null until a load succeeds.
 */
using MailAnalyzer.Core.Terms;

namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 起動の同意確認。ローダ・保存先・ゲートを1か所にまとめ、起動側は <see cref="Run"/> だけを呼ぶ。
/// </summary>
/// <remarks>
/// 読み込み・検証は<see cref="TermsInfo.Load(string?)"/> にだけ任せ、ここでは文書名を持たない。
/// </remarks>
public sealed class TermsStartupGate
{
    private readonly TermsConsentGate _gate;

    /// <summary>
    /// Private so that the only way to create an instance is TryCreate, which has already rejected
    /// an unusable consent location.
    /// </summary>
    private TermsStartupGate(string documentsDirectory, string consentFilePath, ITermsConsentPrompt prompt)
    {
        DocumentsDirectory = documentsDirectory;
        ConsentFilePath = consentFilePath;
        Store = new TermsConsentStore(consentFilePath);
        _gate = new TermsConsentGate(LoadDocument, Store, prompt);
    }

    public string DocumentsDirectory { get; }

    public string ConsentFilePath { get; }

    public TermsConsentStore Store { get; }

    public TermsDocument? Document { get; private set; }

    /// <summary>
    /// 起動時の同意確認を用意する。保存先が決められないときはゲートを作らず、理由を返す。
    /// </summary>
    public static bool TryCreate(StartupOptions options, string documentsDirectory, ITermsConsentPrompt prompt, string defaultConsentPath, out TermsStartupGate? gate, out string? error)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentException.ThrowIfNullOrEmpty(documentsDirectory);

        // Resolve throws for null options or an empty default path; those exceptions are not
        // turned into a false result.
        var location = TermsConsentLocation.Resolve(options, defaultConsentPath);
        if (location.Path is null)
        {
            gate = null;
            error = location.Error;
            return false;
        }

        gate = new TermsStartupGate(documentsDirectory, location.Path, prompt);
        error = null;
        return true;
    }

    /// <summary>
    /// 未同意なら対話して記録する。結果が同意済みでないときは、起動を中止する(起動側の責務)。
    /// </summary>
    public TermsGateResult Run() => _gate.Run();

    private TermsDocumentLoadResult LoadDocument()
    {
        var result = TermsInfo.Load(DocumentsDirectory);
        // A failed load leaves any earlier Document in place; the result itself is still returned
        // for the gate to act on.
        if (result.IsSuccess)
        {
            Document = result.Document;
        }

        return result;
    }
}
