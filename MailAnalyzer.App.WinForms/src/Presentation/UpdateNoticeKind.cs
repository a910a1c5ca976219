/*
 * Critical marks notices that are shown with the urgent chip and wording.
 */
namespace MailAnalyzer.App.WinForms.Presentation;

public enum UpdateNoticeKind { Normal, Critical }
