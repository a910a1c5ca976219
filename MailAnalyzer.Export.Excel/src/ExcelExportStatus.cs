/*
 * Outcome codes an Excel export can report; zero means success, each other value names one
 * failure.
 */
namespace MailAnalyzer.Export.Excel;

public enum ExcelExportStatus
{
    Success = 0,
    NoDataToExport = 1,
    FileNotFound = 2,
    FileLocked = 3,
    SheetNotFound = 4,
    HeaderMismatch = 5,
    UnexpectedExistingData = 6,
    NumberLimitReached = 7,
    SaveFailed = 8,
    AutoFilterConflict = 9,
}
