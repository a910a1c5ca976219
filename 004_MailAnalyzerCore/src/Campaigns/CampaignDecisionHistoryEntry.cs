namespace MailAnalyzer.Core.Campaigns;
