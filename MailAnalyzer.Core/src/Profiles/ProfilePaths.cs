/*
 * Resolves the config locations. One is a per-user directory under local application data, and the
 * other is a config folder beside the application. The three Default file paths are all built from
 * the second.
 */
namespace MailAnalyzer.Core.Profiles;

/// <summary>
/// 設定ファイルの保存場所と読み込み先の共通窓口。
/// </summary>
public static class ProfilePaths
{
    private const string ConfigDirectoryName = "config";
    private const string OwnCompanyFileName = "own-company.json";
    private const string PartnersFileName = "partners.json";
    private const string TrustedReceivingHostsFileName = "trusted-receiving-hosts.json";

    public static string UserConfigDirectory
    {
        get
        {
            // GetFolderPath can return an empty string when the folder is unavailable. In that
            // case the path falls back to data/config under the application base directory.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                return Path.Combine(localAppData, "MailAnalyzer", ConfigDirectoryName);
            }

            return Path.Combine(AppContext.BaseDirectory, "data", ConfigDirectoryName);
        }
    }

    /// <summary>従来の設定置き場。</summary>
    public static string LegacyConfigDirectory => DefaultConfigDirectory;

    /// <summary>互換用の呼び名。</summary>
    public static string DefaultConfigDirectory
        => Path.Combine(AppContext.BaseDirectory, ConfigDirectoryName);

    /// <summary>
    /// These paths use DefaultConfigDirectory, not UserConfigDirectory.
    /// </summary>
    public static string DefaultOwnCompanyProfilePath => Path.Combine(DefaultConfigDirectory, OwnCompanyFileName);

    public static string DefaultPartnersProfilePath => Path.Combine(DefaultConfigDirectory, PartnersFileName);

    public static string DefaultTrustedReceivingHostsPath => Path.Combine(DefaultConfigDirectory, TrustedReceivingHostsFileName);
}
