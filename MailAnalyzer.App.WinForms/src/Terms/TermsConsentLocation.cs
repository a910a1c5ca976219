/*
 * Decides where the consent record is stored. Outside the verification environment, the caller's
 * default path is used unchanged. Inside it, the record goes in the same folder as the
 * verification database, and a location equal to the default path is refused. Failures come back
 * as a record with a null Path and a message in Error rather than as exceptions, so each result
 * sets exactly one of the two.
 */
using MailAnalyzer.Storage.Sqlite;

namespace MailAnalyzer.App.WinForms.Terms;

/// <summary>
/// 同意情報の記録先を決める。
/// </summary>
/// <remarks>
/// 通常は <see cref="DefaultPath"/>。検証環境で起動しているときは、検証用DBの記録先と同じフォルダから同意情報の位置を決める。
/// 通常と同じ位置のまま同意を確かめると、検証の不合格を通常の記録から自動で埋め合わせてしまう。
/// <para>
/// 検証用の場所が決められない場合は、記録先を返さず理由を返す。
/// </para>
/// </remarks>
public sealed record TermsConsentLocation(string? Path, string? Error)
{
    public const string FileName = "terms-consent.json";

    /// <summary>
    /// 通常の起動が使う記録先。SQLite と同じデータディレクトリに置く。
    /// </summary>
    public static string DefaultPath => System.IO.Path.Combine(SqliteStoragePaths.DefaultDataDirectory, FileName);

    public static TermsConsentLocation Resolve(StartupOptions options, string defaultPath)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrEmpty(defaultPath);

        if (!options.IsVerificationEnvironment)
        {
            return new TermsConsentLocation(defaultPath, null);
        }

        try
        {
            // A null or malformed DatabasePath makes GetFullPath throw an
            // ArgumentException-derived exception, which the catch below handles. A database path
            // at a drive root gives a null directory.
            var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(options.DatabasePath));
            if (string.IsNullOrEmpty(directory))
            {
                return new TermsConsentLocation(null, "検証用DBのフォルダを決められないため、同意情報の保存先を決められません。");
            }

            var path = System.IO.Path.Combine(directory, FileName);

            // 検証用が通常と同じ記録先になると、検証の不合格を通常の記録から自動で埋め合わせてしまう。
            if (string.Equals(path, System.IO.Path.GetFullPath(defaultPath), StringComparison.OrdinalIgnoreCase))
            {
                // Reached when the two full paths match with case ignored, e.g.
                // C:\Data\terms-consent.json and c:\data\TERMS-CONSENT.json.
                return new TermsConsentLocation(null, "検証用の同意情報の保存先が、通常の保存先と同じになるため、使用できません。");
            }

            return new TermsConsentLocation(path, null);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // Only path-format and permission exceptions become an error result. Any other
            // exception propagates to the caller.
            return new TermsConsentLocation(null, $"検証用の同意情報の保存先を決められません({ex.GetType().Name})。");
        }
    }
}
