namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// Configuration for a local SQLite persistence store.
/// </summary>
/// <param name="DatabasePath">Full path to the SQLite database file.</param>
public sealed record SqliteStorageOptions(string DatabasePath);
