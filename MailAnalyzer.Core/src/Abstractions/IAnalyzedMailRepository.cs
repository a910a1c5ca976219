/*
 * Storage contract for analyzed mails: Save stores a mail with its analysis and reports what kind
 * of save happened, and the lookups find a record by mail id or raw-file SHA-256. Lookup by
 * Message-ID returns a list, because several stored mails may share one Message-ID.
 */
using MailAnalyzer.Core.Storage;

namespace MailAnalyzer.Core.Abstractions;

public interface IAnalyzedMailRepository
{
    AnalyzedMailSaveResult Save(AnalyzedMailData mail, AnalyzedMailAnalysis analysis);

    AnalyzedMailRecord GetByMailId(string mailId);

    AnalyzedMailRecord FindByRawFileSha256(string rawFileSha256);

    IReadOnlyList<string> FindMailIdsByMessageId(string messageId);

    int CountMails();
}
