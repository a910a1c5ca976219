using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Export.Excel;

namespace MailAnalyzer.Tests;

public class ExcelTests
{
    private static readonly MailAnalyzer.Export.Excel.MailLogExcelExporter Exporter = new(MailTimestampResolver.DateHeaderOnly);

    /// <summary>Sheet name → rows (from the header row on) as column letter → text.</summary>
    private static Dictionary<string, List<Dictionary<string, string>>> Read(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        Assert.Empty(new OpenXmlValidator().Validate(document));
        var workbook = document.WorkbookPart;
        return workbook.Workbook.Descendants<Sheet>().ToDictionary(s => s.Name.Value, s =>
            ((WorksheetPart)workbook.GetPartById(s.Id)).Worksheet.Descendants<Row>()
                .Select(r => r.Elements<Cell>().ToDictionary(
                    c => new string(c.CellReference.Value.TakeWhile(char.IsLetter).ToArray()),
                    c => c.InlineString?.Text?.Text ?? c.CellValue?.Text))
                .ToList());
    }

    private static BatchAnalysisResult Batch(TestMail mail, string prefix, int count)
    {
        var paths = Enumerable.Range(1, count).Select(i => mail.Write($"{prefix}{i}.eml",
            TestMail.Headers(subject: $"{prefix} 件名{i}", messageId: $"<{prefix}{i}@mail.example>")
                .Replace("To: user@corp.example", "To: user@corp.example, other@corp.example"))).ToList();
        return TestMail.Service().AnalyzeBatch(paths);
    }

    [Fact]
    public void A_new_workbook_gets_one_row_per_mail_and_per_recipient()
    {
        using var mail = new TestMail();
        var path = Path.Combine(mail.Dir, "log.xlsx");
        Assert.Equal(NewWorkbookCreationStatus.Success, new NewWorkbookFactory().CreateEmptyWorkbook(path, true).Status);

        var result = Exporter.AppendBatchResult(path, Batch(mail, "a", 2));

        Assert.Equal(ExcelExportStatus.Success, result.Status);
        Assert.Equal(2, result.NewCount);
        Assert.Equal(2, result.RowsWritten);
        var sheets = Read(path);
        var log = sheets["メール受信ログ"];
        Assert.Equal("No", log[0]["A"]);
        Assert.Equal(new[] { "1", "2" }, log.Skip(1).Select(r => r["A"]));
        Assert.Contains("a1@mail.example", log[1]["U"]);
        Assert.Equal("色なし", log[1]["V"]);
        Assert.Equal(5, sheets["宛先分析データ"].Count);
        var summary = sheets["宛先別集計"].Skip(1).ToDictionary(r => r["A"], r => r["B"]);
        Assert.Equal("2", summary["user@corp.example"]);
        Assert.Equal("2", summary["other@corp.example"]);
    }

    [Fact]
    public void Appending_skips_duplicates_continues_numbering_and_refuses_what_does_not_fit()
    {
        using var mail = new TestMail();
        var path = Path.Combine(mail.Dir, "log.xlsx");
        new NewWorkbookFactory().CreateEmptyWorkbook(path, true);
        var first = Batch(mail, "a", 2);
        Exporter.AppendBatchResult(path, first);

        var again = Exporter.AppendBatchResult(path, first);
        Assert.Equal(ExcelExportStatus.Success, again.Status);
        Assert.Equal(2, again.DuplicateSkippedCount);
        Assert.Equal(0, again.NewCount);

        // A width that Excel keeps for columns T–AD, X among them, stays the only entry for X.
        using (var document = SpreadsheetDocument.Open(path, true))
        {
            var column = document.WorkbookPart.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<Column>()).Single(c => c.Min == 24u);
            (column.Min, column.Max) = (20u, 30u);
        }
        var next = Exporter.AppendBatchResult(path, Batch(mail, "b", 1));
        Assert.Equal(1, next.NewCount);
        Assert.Equal(new[] { "1", "2", "3" }, Read(path)["メール受信ログ"].Skip(1).Select(r => r["A"]));
        using (var document = SpreadsheetDocument.Open(path, false))
        {
            Assert.Single(document.WorkbookPart.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<Column>()), c => c.Min <= 24u && c.Max >= 24u);
        }

        Assert.Equal(ExcelExportStatus.FileNotFound, Exporter.AppendBatchResult(Path.Combine(mail.Dir, "none.xlsx"), first).Status);
        Assert.Equal(ExcelExportStatus.NoDataToExport, Exporter.AppendBatchResult(path,
            new BatchAnalysisResult(BatchAnalysisStatus.Completed, Array.Empty<BatchAnalysisItem>(), 0, 0, null)).Status);

        using (var document = SpreadsheetDocument.Open(path, true))
        {
            var workbook = document.WorkbookPart;
            var sheet = workbook.Workbook.Descendants<Sheet>().First(s => s.Name == "メール受信ログ");
            var cell = ((WorksheetPart)workbook.GetPartById(sheet.Id)).Worksheet.Descendants<Cell>().First(c => c.CellReference == "G8");
            cell.InlineString = null;
            cell.DataType = CellValues.String;
            cell.CellValue = new CellValue("タイトル");
        }
        var before = File.ReadAllBytes(path);
        Assert.Equal(ExcelExportStatus.HeaderMismatch, Exporter.AppendBatchResult(path, Batch(mail, "c", 1)).Status);
        Assert.Equal(before, File.ReadAllBytes(path));

        // An older workbook: columns A–W with their filter, no recipient sheets. The refusal adds no sheets to it.
        var older = Path.Combine(mail.Dir, "older.xlsx");
        new NewWorkbookFactory().CreateEmptyWorkbook(older, true);
        using (var document = SpreadsheetDocument.Open(older, true))
        {
            var workbook = document.WorkbookPart;
            foreach (var sheet in workbook.Workbook.Descendants<Sheet>().Where(s => s.Name != "メール受信ログ").ToList())
            {
                workbook.DeletePart(sheet.Id);
                sheet.Remove();
            }
            var log = ((WorksheetPart)workbook.GetPartById(workbook.Workbook.Descendants<Sheet>().Single().Id)).Worksheet;
            log.Descendants<Cell>().Where(c => c.CellReference == "X8" || c.CellReference == "Y8").ToList().ForEach(c => c.Remove());
            log.GetFirstChild<AutoFilter>().Reference = "A8:W8";
        }
        before = File.ReadAllBytes(older);
        Assert.Equal(ExcelExportStatus.AutoFilterConflict, Exporter.AppendBatchResult(older, Batch(mail, "d", 1)).Status);
        Assert.Equal(before, File.ReadAllBytes(older));
    }

    [Fact]
    public void Mails_without_Message_ID_are_duplicates_only_when_time_sender_subject_and_recipients_match()
    {
        using var mail = new TestMail();
        var path = Path.Combine(mail.Dir, "log.xlsx");
        new NewWorkbookFactory().CreateEmptyWorkbook(path, true);
        var noId = mail.Write("n1.eml", TestMail.Headers(messageId: null));
        var sameContent = mail.Write("n2.eml", TestMail.Headers(messageId: null));
        var otherSubject = mail.Write("n3.eml", TestMail.Headers(messageId: null, subject: "別件"));
        var noDate = mail.Write("n4.eml", TestMail.Headers(messageId: null, date: null));

        var result = Exporter.AppendBatchResult(path, TestMail.Service().AnalyzeBatch(new[] { noId, sameContent, otherSubject, noDate }));

        Assert.Equal(3, result.NewCount);
        Assert.Equal(1, result.DuplicateSkippedCount);
        Assert.Equal(1, result.ContentMatchDuplicateCount);
        Assert.Equal(1, result.UndecidableNoMessageIdCount);
        Assert.Equal(1, Exporter.AppendBatchResult(path, TestMail.Service().AnalyzeBatch(new[] { noId })).ContentMatchDuplicateCount);
    }
}
