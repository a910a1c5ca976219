using MailAnalyzer.Storage.Sqlite;

namespace MailAnalyzer.App.WinForms;

/// <summary>
/// 起動オプション。<c>--verification-db パス</c> を付けると検証環境として起動し、そのDBを使う
/// (設定ファイル・同意情報も同じフォルダの中に置く。ConfigLocation / TermsConsentLocation 参照)。
/// </summary>
/// <param name="IsVerificationEnvironment">検証環境で起動しているか。</param>
/// <param name="DatabasePath">使用する解析履歴DBのパス。</param>
public sealed record StartupOptions(bool IsVerificationEnvironment, string DatabasePath)
{
    public const string VerificationDatabaseOption = "--verification-db";

    /// <summary>通常の起動(既定のDB)。</summary>
    public static StartupOptions Default => new(false, SqliteStoragePaths.DefaultDatabasePath);

    /// <summary>コマンドライン引数を読む。知らない引数やパスのない指定は ArgumentException。</summary>
    public static StartupOptions Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 0)
        {
            return Default;
        }

        if (args.Count == 2 && args[0] == VerificationDatabaseOption && !string.IsNullOrWhiteSpace(args[1]))
        {
            return new StartupOptions(true, System.IO.Path.GetFullPath(args[1]));
        }

        throw new ArgumentException($"起動オプションが正しくありません。使い方: {VerificationDatabaseOption} <検証用DBのパス>");
    }

    /// <summary>検証環境では、通常の起動と見分けられるようタイトルに検証用DBを添える。</summary>
    public static string FormatWindowTitle(string baseTitle, StartupOptions? options) =>
        options is { IsVerificationEnvironment: true }
            ? $"{baseTitle} [検証環境: {options.DatabasePath}]"
            : baseTitle;
}
