/*
 * The three outcomes of choosing how to export: cancel, append to an existing target, or create a
 * new one.
 */
namespace MailAnalyzer.App.WinForms;

public enum ExportMethodChoice
{
    Cancel,
    AppendToExisting,
    CreateNew
}
