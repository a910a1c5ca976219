/*
 * Builds the default database location: a MailAnalyzer folder under the user's local application
 * data, or a data folder beside the application when that location is unavailable.
 */
namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// Centralizes the default local persistence path.
/// </summary>
public static class SqliteStoragePaths
{
    public const string ApplicationDirectoryName = "MailAnalyzer";
    public const string DatabaseFileName = "MailAnalyzer.db";

    public static string DefaultDataDirectory
    {
        get
        {
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // GetFolderPath returns an empty string when the platform has no such folder.
            return string.IsNullOrEmpty(localApplicationData)
                ? Path.Combine(AppContext.BaseDirectory, "data")
                : Path.Combine(localApplicationData, ApplicationDirectoryName);
        }
    }

    public static string DefaultDatabasePath => Path.Combine(DefaultDataDirectory, DatabaseFileName);
}
