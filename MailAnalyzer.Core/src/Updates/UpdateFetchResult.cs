/*
 * Carries either fetched JSON text or a failure reason; success requires both no failure code and
 * non-null JSON.
 */
namespace MailAnalyzer.Core.Updates;

public sealed record UpdateFetchResult(string Json, UpdateFetchFailure Failure)
{
    public static UpdateFetchResult Success(string json)
        => new UpdateFetchResult(json, UpdateFetchFailure.None);

    public static UpdateFetchResult Fail(UpdateFetchFailure failure)
        => new UpdateFetchResult(null, failure);

    /// <summary>
    /// A record built directly with Failure None but null Json still counts as a failure.
    /// </summary>
    public bool IsSuccess => Failure == UpdateFetchFailure.None && Json != null;
}
