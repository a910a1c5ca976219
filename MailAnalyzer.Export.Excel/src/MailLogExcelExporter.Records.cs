/*
 * Holds private record types the exporter uses to total per-recipient counts and to key rows that
 * have no message ID.
 */
namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
{
    private sealed record RecipientSummaryAggregate(
        string ToAddress,
        int Total,
        int Caution,
        int Warning,
        int HighWarning,
        int Impersonation,
        int Authentication,
        int Bec,
        int Url,
        double? LastReceivedOaDate);

    private sealed partial record ExistingNoMessageIdRow
    {
        /// <summary>
        /// Lets callers unpack a row positionally as (Seconds, From, Subject, To).
        /// </summary>
        public void Deconstruct(out long? Seconds, out string? From, out string? Subject, out string? To)
        {
            Seconds = this.Seconds;
            From = this.From;
            Subject = this.Subject;
            To = this.To;
        }
    }

    private sealed record NoMessageIdKey(
        long JapanSeconds,
        long? SenderSeconds,
        string From,
        string Subject,
        string To)
    {
        /// <summary>
        /// Joins fields with the \x1f unit separator and leaves out SenderSeconds, so keys that
        /// differ only there share a batch key.
        /// </summary>
        public string BatchKey => $"{JapanSeconds}\x1f{From}\x1f{Subject}\x1f{To}";
    }
}
