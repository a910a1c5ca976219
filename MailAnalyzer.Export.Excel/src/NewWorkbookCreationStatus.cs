/*
 * Outcome codes for creating a new workbook; zero means success, others name a failure.
 */
namespace MailAnalyzer.Export.Excel;

public enum NewWorkbookCreationStatus
{
    Success = 0,
    DestinationAlreadyExists = 1,
    TemplateResourceMissing = 2,
    TemplateInvalid = 3,
    IoError = 4,
}
