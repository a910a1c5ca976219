/*
 * Runs the update check on the thread pool, then drops the result if cancellation was requested or
 * canApply reports that the form is gone. A notice chosen by UpdateNoticeSelector is passed to
 * apply and then returned. When there is no notice, when the run is cancelled, or when any
 * exception occurs, the method returns null.
 */
using MailAnalyzer.Core.Updates;

namespace MailAnalyzer.App.WinForms.Presentation;

/// <summary>起動直後の更新確認フローを組み立てるwinformsコーディネータ。</summary>
public sealed class UpdateNoticeCoordinator
{
    private readonly UpdateChecker _checker;
    private readonly Version _currentVersion;

    public UpdateNoticeCoordinator(UpdateChecker checker, Version currentVersion) =>
        (_checker, _currentVersion) = (checker ?? throw new ArgumentNullException(nameof(checker)), currentVersion);

    /// <summary>
    /// <paramref name="canApply"/>はUIスレッドで現在のフォームが生きているかを返す(破棄後はfalse)。
    /// 反映は1件の通知のときだけ行い、見つからなければ現在の表示を変えない。
    /// </summary>
    public async Task<UpdateNotice?> RunAsync(Func<bool> canApply, Action<UpdateNotice> apply, CancellationToken cancellationToken)
    {
        try
        {
            var result = await Task.Run(() => _checker.CheckAsync(cancellationToken), cancellationToken);
            if (cancellationToken.IsCancellationRequested || !canApply())
            {
                return null;
            }

            var notice = UpdateNoticeSelector.Select(result.Info, _currentVersion);
            if (notice is null)
            {
                return null;
            }

            apply(notice);
            return notice;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
