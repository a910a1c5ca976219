/*
 * Private enums for the exporter that label a duplicate by match kind and classify a recipient
 * sheet's readiness.
 */
namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
    {
        private enum DuplicateReason
        {
            None,
            MessageIdMatch,
            ContentMatch
        }

        private enum RecipientSheetOutcome
        {
            Ready,
            HeaderMismatch,
            StructureError
        }
    }
