/*
 * Pairs a validated update record with its last check time and source JSON.
 */
namespace MailAnalyzer.Core.Updates;

public sealed record CachedUpdate(
    DateTimeOffset LastCheckedAtUtc,
    UpdateInfo Info,
    string RawJson);
