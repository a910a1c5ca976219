/*
 * Holds whether the terms gate lets the run proceed, its exit code, and the visited states.
 */
namespace MailAnalyzer.Core.Terms;

public sealed record TermsGateResult(
    bool Proceed,
    int ExitCode,
    IReadOnlyList<TermsGateState> Trace)
{
    public const int ExitCodeProceed = 0;
    public const int ExitCodeDeclined = 0;
    public const int ExitCodeTermsError = 3;
    public const int ExitCodeSaveFailed = 4;
}
