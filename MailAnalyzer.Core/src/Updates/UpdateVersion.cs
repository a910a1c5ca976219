/*
 * Parses strict Major.Minor.Patch strings into System.Version values and compares the running
 * version with update information. The string and Version overloads of Compare end in the same
 * three-way result. A parsing failure gives InvalidVersion rather than an exception.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace MailAnalyzer.Core.Updates;

/// <summary>
/// 厳密な Major.Minor.Patch バージョンパーサー兼比較器。
/// "1.2.3-beta" のようなサフィックス付きは明示的に拒否する。
/// </summary>
public static class UpdateVersion
{
    private static readonly Regex Pattern = new(
        @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        // 17 is the length of the longest string the pattern can match, "99999.99999.99999". Each
        // part has at most five digits and no leading zero, so int.Parse cannot overflow.
        if (text is null || text.Length > 17)
        {
            return false;
        }

        try
        {
            var match = Pattern.Match(text);
            if (!match.Success)
            {
                return false;
            }

            // A three-part Version leaves Revision at -1. Versions from FromAssembly have the same
            // shape, so CompareTo effectively compares only the three parts.
            version = new Version(
                int.Parse(match.Groups[1].Value),
                int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value));
            return true;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// アセンブリバージョンから現在バージョンを算出する(Build=0固定)。
    /// 取得できない場合はnull。
    /// </summary>
    public static Version? FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var version = assembly.GetName().Version;
        return version is null
            ? null
            : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    public static UpdateCheckStatus Compare(string current, string latest)
    {
        if (!TryParse(current, out var currentVersion) || !TryParse(latest, out var latestVersion))
        {
            return UpdateCheckStatus.InvalidVersion;
        }
        return Compare(currentVersion, latestVersion);
    }

    public static UpdateCheckStatus Compare(Version current, Version latest)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(latest);

        var compare = latest.CompareTo(current);
        if (compare > 0)
        {
            return UpdateCheckStatus.UpdateAvailable;
        }
        // A latest version older than the current one yields CurrentIsNewer rather than UpToDate.
        return compare == 0 ? UpdateCheckStatus.UpToDate : UpdateCheckStatus.CurrentIsNewer;
    }

    public static bool IsBelowMinimumSupported(Version current, UpdateInfo info)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(info);
        return current < info.MinimumSupportedVersion;
    }
}
