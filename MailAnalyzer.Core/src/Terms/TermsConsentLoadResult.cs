/*
 * Result of reading stored consent. The store sets Record only together with Valid status.
 */
namespace MailAnalyzer.Core.Terms;

public sealed record TermsConsentLoadResult(
    TermsConsentLoadStatus Status,
    TermsConsentRecord? Record,
    string? Message);
