namespace MailAnalyzer.Core.Models;
