using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MailAnalyzer.Core;

namespace MailAnalyzer.Export.Excel;

public sealed partial class MailLogExcelExporter
    {
        /// <summary>
        /// None is the zero value, so a default DuplicateReason means no duplicate was found.
        /// </summary>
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
