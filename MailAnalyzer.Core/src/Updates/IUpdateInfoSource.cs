/*
 * Asynchronous source of update info; the cancellation token lets callers stop a fetch.
 */
namespace MailAnalyzer.Core.Updates;

/// <summary>
/// 更新案内ファイルを入手する口。
/// </summary>
public interface IUpdateInfoSource
{
    Task<UpdateFetchResult> FetchAsync(CancellationToken cancellationToken);
}
