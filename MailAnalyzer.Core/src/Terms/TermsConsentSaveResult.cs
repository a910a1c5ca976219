/*
 * Result of one save. Success carries Failure None and no message. Fail carries the step that
 * failed. Both carry the target path.
 */
namespace MailAnalyzer.Core.Terms;

public sealed record TermsConsentSaveResult(
    bool IsSuccess,
    TermsConsentSaveFailure Failure,
    string? Message,
    string Path)
{
    public static TermsConsentSaveResult Success(string path) =>
        new(true, TermsConsentSaveFailure.None, null, path);

    public static TermsConsentSaveResult Fail(
        TermsConsentSaveFailure failure,
        string message,
        string path) =>
        new(false, failure, message, path);
}
