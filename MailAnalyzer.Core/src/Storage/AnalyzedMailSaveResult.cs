namespace MailAnalyzer.Core.Storage;

/// <summary>Outcome of a single mail save operation.</summary>
public sealed record AnalyzedMailSaveResult(string MailId, AnalyzedMailSaveKind Kind)
{
    /// <summary>Identity verdict that produced MailId.</summary>
    public MailIdentityVerdict IdentityVerdict { get; init; }
}
