/*
 * One label-and-value pair of mail information, with both parts stored as display text.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

public sealed record MailInfoRow(string Label, string Value);
