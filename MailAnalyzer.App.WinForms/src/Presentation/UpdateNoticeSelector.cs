/*
 * Builds a notice only when UpdateVersion.Compare reports that an update is available and the
 * download URL passes UpdateLinkPolicy. The kind is Critical if the info marks itself critical or
 * the current version is below the minimum supported version. The string overload validates the
 * JSON first and then follows the same path.
 */
using MailAnalyzer.Core.Updates;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>更新確認の結果から通知を選ぶ。</summary>
public static class UpdateNoticeSelector
{
    public static UpdateNotice? Select(UpdateInfo? info, Version current)
    {
        if (info is null || current is null || UpdateVersion.Compare(current, info.LatestVersion) != UpdateCheckStatus.UpdateAvailable)
        {
            return null;
        }

        if (!UpdateLinkPolicy.IsAllowed(info.DownloadPageUrl))
        {
            return null;
        }

        var kind = info.Importance == UpdateImportance.Critical || UpdateVersion.IsBelowMinimumSupported(current, info)
            ? UpdateNoticeKind.Critical
            : UpdateNoticeKind.Normal;
        return new UpdateNotice(kind, info.LatestVersion, info.DownloadPageUrl);
    }

    /// <summary>受け取ったJSONを検証してから選ぶ。</summary>
    public static UpdateNotice? Select(string? updateInfoJson, Version current) =>
        Select(UpdateInfoValidator.Validate(updateInfoJson).Info, current);
}
