/*
 * Immutable record describing an Excel export's status, rows written, message and per-category
 * counts.
 */
namespace MailAnalyzer.Export.Excel;

/// <summary>
/// The four trailing counts default to zero when a caller omits them.
/// </summary>
public sealed record ExcelExportResult(
    ExcelExportStatus Status,
    int RowsWritten,
    string Message,
    int NewCount = 0,
    int DuplicateSkippedCount = 0,
    int FailedCount = 0,
    int ContentMatchDuplicateCount = 0,
    int UndecidableNoMessageIdCount = 0);
