/*
 * Immutable description of an available update: schema and version numbers, importance, display
 * text, download page, archive name, SHA-256 value and publish time. The constructor is internal,
 * so code outside this assembly cannot create one and gets instances through validation results,
 * as UpdateCache and UpdateChecker do via UpdateInfoValidator.
 */
namespace MailAnalyzer.Core.Updates;

public sealed record UpdateInfo
{
    internal UpdateInfo(
        int schemaVersion,
        Version latestVersion,
        Version minimumSupportedVersion,
        UpdateImportance importance,
        string title,
        string message,
        Uri downloadPageUrl,
        string zipFileName,
        string sha256,
        DateTime publishedAt)
    {
        SchemaVersion = schemaVersion;
        LatestVersion = latestVersion;
        MinimumSupportedVersion = minimumSupportedVersion;
        Importance = importance;
        Title = title;
        Message = message;
        DownloadPageUrl = downloadPageUrl;
        ZipFileName = zipFileName;
        Sha256 = sha256;
        PublishedAt = publishedAt;
    }

    public int SchemaVersion { get; }
    public Version LatestVersion { get; }
    public Version MinimumSupportedVersion { get; }
    public UpdateImportance Importance { get; }
    public string Title { get; }
    public string Message { get; }
    public Uri DownloadPageUrl { get; }
    public string ZipFileName { get; }
    public string Sha256 { get; }
    public DateTime PublishedAt { get; }
}
