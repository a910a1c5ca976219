/*
 * Outcome of validating update JSON: either an UpdateInfo with an empty error list, or error
 * messages with null Info. IsValid depends only on Info being present.
 */
namespace MailAnalyzer.Core.Updates;

public sealed record UpdateInfoValidationResult
{
    private UpdateInfoValidationResult(UpdateInfo info, IReadOnlyList<string> errors)
    {
        Info = info;
        Errors = errors;
    }

    public UpdateInfo Info { get; }
    public IReadOnlyList<string> Errors { get; }
    public bool IsValid => Info != null;

    internal static UpdateInfoValidationResult Success(UpdateInfo info)
        => new UpdateInfoValidationResult(info, Array.Empty<string>());

    internal static UpdateInfoValidationResult Failure(IReadOnlyList<string> errors)
        => new UpdateInfoValidationResult(null, errors);
}
