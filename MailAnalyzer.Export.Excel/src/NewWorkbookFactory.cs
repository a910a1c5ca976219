/*
 * Builds a new mail-log workbook from an embedded .xlsx template. The template is copied to a
 * hidden temporary file next to the destination, header auto-filters are added to three sheets,
 * and the result is checked with the Open XML validator before it is moved into place. Expected
 * failures come back as a status with a Japanese user message instead of being thrown. The
 * temporary file is deleted unless the move succeeded, so the destination never receives a
 * half-built file.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;

namespace MailAnalyzer.Export.Excel;

public sealed class NewWorkbookFactory
    {
        /// <summary>
        /// Must match the manifest resource name exactly, or GetManifestResourceStream returns null
        /// and TemplateResourceMissing is reported.
        /// </summary>
        private const string EmbeddedResourceName =
            "MailAnalyzer.Export.Excel.Resources.EmptyMailLogWorkbook.xlsx";

        public NewWorkbookCreationResult CreateEmptyWorkbook(string destinationPath, bool allowOverwrite = false)
        {
            // Later, File.Move without overwrite also throws IOException if the destination
            // appears meanwhile, which becomes IoError.
            if (!allowOverwrite && File.Exists(destinationPath))
            {
                return new NewWorkbookCreationResult(
                    NewWorkbookCreationStatus.DestinationAlreadyExists,
                    "指定されたファイルは既に存在するため、上書きせずに処理を中止しました。\n" + destinationPath);
            }

            try
            {
                var assembly = typeof(NewWorkbookFactory).Assembly;
                using var embedded = assembly.GetManifestResourceStream(EmbeddedResourceName);
                if (embedded is null)
                {
                    return new NewWorkbookCreationResult(
                        NewWorkbookCreationStatus.TemplateResourceMissing,
                        "新規Excelを作成できませんでした。\n解析Excelテンプレートが見つかりません。");
                }

                // GetFullPath lets a bare name such as "log.xlsx" resolve against the current
                // directory; "." covers a null directory.
                var destinationDirectory = Path.GetDirectoryName(Path.GetFullPath(destinationPath)) ?? ".";
                // Keeping the temporary file in the same directory keeps the final move within one
                // folder; "log.xlsx" becomes ".log.xlsx.tmp_" plus 32 hex digits.
                var temporaryPath = Path.Combine(destinationDirectory,
                    $".{Path.GetFileName(destinationPath)}.tmp_{Guid.NewGuid():N}");
                bool committed = false;
                try
                {
                    // FileMode.CreateNew never clobbers an existing file, and the stream is closed
                    // before the package is reopened.
                    using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write))
                        embedded.CopyTo(output);
                    // Filters are added before validation, so the validated file is exactly the
                    // one that gets moved.
                    if (!AddHeaderAutoFilters(temporaryPath))
                    {
                        return new NewWorkbookCreationResult(
                            NewWorkbookCreationStatus.TemplateInvalid,
                            "新規Excelを作成できませんでした。\n解析Excelテンプレートにオートフィルターを設定できませんでした。");
                    }
                    // 埋め込みテンプレートが壊れていても、半端なファイルを出力先へ置かない。
                    using (var check = SpreadsheetDocument.Open(temporaryPath, false))
                    {
                        var validator = new OpenXmlValidator(DocumentFormat.OpenXml.FileFormatVersions.Microsoft365);
                        // Any validation error at all rejects the workbook.
                        if (validator.Validate(check).Any())
                        {
                            return new NewWorkbookCreationResult(
                                NewWorkbookCreationStatus.TemplateInvalid,
                                "新規Excelを作成できませんでした。\n解析Excelテンプレートが破損しています。");
                        }
                    }

                    File.Move(temporaryPath, destinationPath, allowOverwrite);
                    committed = true;
                    return new NewWorkbookCreationResult(NewWorkbookCreationStatus.Success, null);
                }
                finally
                {
                    // Deletion errors are swallowed so they cannot replace the result or exception
                    // already in flight.
                    if (!committed && File.Exists(temporaryPath))
                    {
                        try { File.Delete(temporaryPath); }
                        catch { }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new NewWorkbookCreationResult(
                    NewWorkbookCreationStatus.IoError,
                    "新規Excelファイルの作成に失敗しました。\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false at the first sheet that is missing, is not a worksheet part, or whose
        /// filter cannot be applied; the caller then discards the temporary file.
        /// </summary>
        private static bool AddHeaderAutoFilters(string path)
        {
            using var document = SpreadsheetDocument.Open(path, true);
            var workbookPart = document.WorkbookPart;
            if (workbookPart?.Workbook is null) return false;
            AutoFilterTarget[] targets =
            [
                MailLogExcelExporter.MailLogAutoFilter,
                MailLogExcelExporter.RecipientAnalysisAutoFilter,
                MailLogExcelExporter.RecipientSummaryAutoFilter
            ];
            foreach (var target in targets)
            {
                // Looks up the sheet by its visible name and takes its relationship id, which
                // GetPartById resolves to the worksheet part.
                var sheetId = workbookPart.Workbook.Descendants<Sheet>()
                    .FirstOrDefault(s => (string?)s.Name == target.SheetName)?.Id?.Value;
                if (sheetId is null || workbookPart.GetPartById(sheetId) is not WorksheetPart worksheetPart)
                    return false;
                // A non-null result from Apply counts as failure.
                if (WorksheetAutoFilter.Apply(workbookPart, worksheetPart, target, target.HeaderRowIndex) is not null)
                    return false;
                worksheetPart.Worksheet.Save();
            }
            workbookPart.Workbook.Save();
            return true;
        }

        public static string SuggestDefaultFileName(DateTimeOffset now)
            => $"迷惑メール解析_{now:yyyy-MM}.xlsx";
    }

internal sealed record AutoFilterTarget(string SheetName, int HeaderRowIndex, string FirstColumn, string LastColumn)
{
    /// <summary>
    /// With columns A to F and header row 1, lastDataRowIndex 10 gives "A1:F10", while 0 is clamped
    /// to give "A1:F1".
    /// </summary>
    public string RangeFor(int lastDataRowIndex)
        => $"{FirstColumn}{HeaderRowIndex}:{LastColumn}{Math.Max(lastDataRowIndex, HeaderRowIndex)}";
}

/// <summary>
/// Message is null on Success.
/// </summary>
public sealed record NewWorkbookCreationResult(
    NewWorkbookCreationStatus Status,
    string? Message);
