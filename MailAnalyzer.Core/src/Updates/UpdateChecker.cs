/*
 * Finds update information. A cache entry checked less than 24 hours ago is returned as is.
 * Otherwise the source is fetched, the JSON validated, saved to the cache with the current clock
 * time, and returned with origin Network. Invalid data, a failed fetch or any exception, including
 * cancellation, yields UpdateCheckResult.None, so CheckAsync does not throw.
 */
namespace MailAnalyzer.Core.Updates;

public sealed record UpdateCheckResult(UpdateInfo Info, UpdateInfoOrigin Origin)
{
    /// <summary>
    /// Shared result with null Info and origin None, used for every failure path.
    /// </summary>
    public static readonly UpdateCheckResult None = new UpdateCheckResult(null, UpdateInfoOrigin.None);
}

public sealed class UpdateChecker
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly IUpdateInfoSource _source;
    private readonly UpdateCache _cache;
    private readonly Func<DateTimeOffset> _clock;

    public UpdateChecker(IUpdateInfoSource source, UpdateCache cache, Func<DateTimeOffset> clock = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        // Defaults to the system UTC clock when no clock is injected.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A negative age, meaning a timestamp in the future, counts as stale and forces a fetch. An
    /// age of 23 hours is fresh, and exactly 24 hours is stale.
    /// </summary>
    public static bool IsFresh(DateTimeOffset lastCheckedAt, DateTimeOffset now)
    {
        TimeSpan age = now - lastCheckedAt;
        return age >= TimeSpan.Zero && age < CheckInterval;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            DateTimeOffset now = _clock();
            CachedUpdate cached = _cache.Load();
            if (cached != null && IsFresh(cached.LastCheckedAtUtc, now))
            {
                return new UpdateCheckResult(cached.Info, UpdateInfoOrigin.Cache);
            }

            UpdateFetchResult fetch = await _source.FetchAsync(cancellationToken).ConfigureAwait(false);
            if (fetch.IsSuccess)
            {
                UpdateInfoValidationResult validated = UpdateInfoValidator.Validate(fetch.Json);
                if (!validated.IsValid)
                {
                    return UpdateCheckResult.None;
                }

                // A failed save is ignored; the fetched info is still returned, and the next call
                // fetches again.
                _cache.TrySave(fetch.Json, now);
                return new UpdateCheckResult(validated.Info, UpdateInfoOrigin.Network);
            }

            return UpdateCheckResult.None;
        }
        catch (Exception)
        {
            return UpdateCheckResult.None;
        }
    }
}
