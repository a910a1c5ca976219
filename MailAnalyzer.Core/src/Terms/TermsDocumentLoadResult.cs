/*
 * Success is defined only by Document being non-null. Failure results carry an error code and a
 * message, and success carries Error None.
 */
namespace MailAnalyzer.Core.Terms;

public sealed record TermsDocumentLoadResult(
    TermsDocument? Document,
    TermsDocumentError Error,
    string? Message)
{
    public bool IsSuccess => Document is not null;

    public static TermsDocumentLoadResult Success(TermsDocument document) =>
        new(document, TermsDocumentError.None, null);

    public static TermsDocumentLoadResult Failure(TermsDocumentError error, string message) =>
        new(null, error, message);
}
