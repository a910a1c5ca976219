/*
 * Fixed upper bounds for mail parsing: file and part sizes in bytes, counts of URLs, attachments,
 * parts, recipients and IP candidates, MIME nesting depth, batch size, and time limits for regex
 * matching and MIME parsing.
 */
namespace MailAnalyzer.Core;

public static class MailParsingLimits
{
    /// <summary>
    /// The 25L literal makes the product a long, giving 25 * 1024 * 1024 = 26,214,400 bytes.
    /// </summary>
    public const long MaxFileSizeBytes = 25L * 1024 * 1024;
    public const int MaxBodyCharsToAnalyze = 500_000;
    public const int MaxUrlsToExtract = 500;
    public const int MaxAttachmentsToInspect = 100;
    public const long MaxFingerprintPartBytes = 25L * 1024 * 1024;
    public const int MaxFingerprintParts = 200;
    public const int MaxMimeDepth = 100;
    public const int MaxBatchSize = 100;
    public const int MaxSourceIpCandidatesToExtract = 50;
    public const int MaxRecipientsToExtract = 500;
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan MimeParseTimeout = TimeSpan.FromSeconds(5);
}
