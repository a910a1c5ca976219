namespace MailAnalyzer.Core.Storage;

/// <summary>Saved form of an analyzed mail result (records, not raw mime).</summary>
public sealed record AnalyzedMailRecord(
    string MailId,
    DateTimeOffset FirstSavedAtUtc,
    DateTimeOffset LastSavedAtUtc,
    AnalyzedMailData Data,
    IReadOnlyList<AnalyzedMailAnalysis> Analyses)
{
    /// <summary>Most recently persisted analysis version.</summary>
    public AnalyzedMailAnalysis? LatestAnalysis
        => Analyses.Count == 0 ? null : Analyses.Aggregate((latest, a) =>
            a.AnalyzedAtUtc >= latest.AnalyzedAtUtc ? a : latest);
}
