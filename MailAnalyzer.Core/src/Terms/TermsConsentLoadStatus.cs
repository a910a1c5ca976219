/*
 * State of the stored consent: valid, missing, corrupt or unreadable.
 */
namespace MailAnalyzer.Core.Terms;

public enum TermsConsentLoadStatus
{
    Valid,
    Missing,
    Corrupt,
    Unreadable,
}
