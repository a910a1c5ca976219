namespace MailAnalyzer.App.WinForms;

/// <summary>
/// 設定ファイルの保存先。
///
/// 通常起動なら既定の保存先。検証環境では、検証用DBと同じフォルダの中の
/// config / legacy-config-unused フォルダ。検証用フォルダ直下には
/// 設定ファイルを作らない。
/// </summary>
/// <param name="Error">安全を確かめられないとき(重ね合わせ/リンク混入等で設定ファイルを書かせない)の理由。</param>
public sealed record ConfigLocation(string? UserDirectory, string? LegacyDirectory, string? Error)
{
    /// <summary>
    /// 検証用として、DB と同じフォルダの中に用意する専用サブフォルダ。
    /// 設定ファイルは検証用フォルダ直下ではなくこの中に保存する。
    /// </summary>
    public const string VerificationConfigDirectoryName = "config";
    public const string VerificationLegacyDirectoryName = "legacy-config-unused";

    public bool IsSuccess => Error is null;

    /// <summary>
    /// Failures carry no directories, so callers must check IsSuccess before using either path.
    /// </summary>
    private static ConfigLocation Fail(string message) => new ConfigLocation(null, null, message);

    public static ConfigLocation Resolve(StartupOptions options, string defaultUserDirectory, string defaultLegacyDirectory)
    {
        System.ArgumentNullException.ThrowIfNull(options);
        System.ArgumentException.ThrowIfNullOrEmpty(defaultUserDirectory);
        System.ArgumentException.ThrowIfNullOrEmpty(defaultLegacyDirectory);

        if (!options.IsVerificationEnvironment)
        {
            // Outside verification the defaults are returned as given; the overlap and link checks
            // apply only to verification folders.
            return new ConfigLocation(defaultUserDirectory, defaultLegacyDirectory, null);
        }

        try
        {
            // DB と同じフォルダ直下に作らず、その中の config / legacy-config-unused に作る。
            string? dbDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(options.DatabasePath));
            // GetDirectoryName yields null for a root path, so a database file placed at a drive
            // root is refused.
            if (string.IsNullOrEmpty(dbDirectory))
            {
                return Fail("検証用DBのフォルダを決められないため、設定ファイルの保存先を決められません。");
            }

            string userDirectory = System.IO.Path.Combine(dbDirectory, VerificationConfigDirectoryName);
            string legacyDirectory = System.IO.Path.Combine(dbDirectory, VerificationLegacyDirectoryName);

            // 通常の設定ファイルの保存先と重なる保存先は使わない。
            foreach (string defaultDirectory in new[] { defaultUserDirectory, defaultLegacyDirectory })
            {
                foreach (string verificationDirectory in new[] { userDirectory, legacyDirectory })
                {
                    // All four pairs are tested; a verification folder equal to or beneath either
                    // default folder fails.
                    if (IsSameOrInside(verificationDirectory, defaultDirectory))
                    {
                        return Fail("検証用の設定ファイルの保存先が、通常の設定ファイルの保存先と重なるため、使用できません。");
                    }
                }
            }

            // 検証用フォルダ自身もリンク確認の対象に含める。
            // reparse 点(シンボリックリンク/ジャンクション)は混入経路のため拒否する。
            foreach (string directory in new[] { dbDirectory, userDirectory, legacyDirectory })
            {
                // A folder that does not exist yet has no reparse attribute and therefore passes.
                if (IsLink(directory))
                {
                    return Fail("検証用の設定ファイルの保存先にリンク(シンボリックリンク・ジャンクション等)があるため、使用できません: " + directory);
                }
            }

            return new ConfigLocation(userDirectory, legacyDirectory, null);
        }
        catch (System.Exception ex) when (ex is System.ArgumentException
                                              or System.NotSupportedException
                                              or System.IO.PathTooLongException
                                              or System.IO.IOException
                                              or System.UnauthorizedAccessException
                                              or System.Security.SecurityException)
        {
            // Only the exception type name is reported, not its message.
            return Fail("検証用の設定ファイルの保存先を決められません(" + ex.GetType().Name + ")。");
        }
    }

    private static bool IsSameOrInside(string path, string root)
    {
        // Trailing separators are trimmed so that C:\a\ and C:\a compare as equal.
        string fullPath = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        string fullRoot = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root));
        if (string.Equals(fullPath, fullRoot, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The appended separator keeps C:\ab from counting as inside C:\a.
        return fullPath.StartsWith(fullRoot + System.IO.Path.DirectorySeparatorChar,
            System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLink(string directory)
    {
        var info = new System.IO.DirectoryInfo(directory);
        return info.Exists && (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0;
    }
}
