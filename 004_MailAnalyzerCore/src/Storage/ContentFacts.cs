namespace MailAnalyzer.Core.Storage;
