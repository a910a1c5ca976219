/*
 * Opens SQLite connections to a single database file, creating its folder and the file when
 * absent. Every opened connection is first brought to the latest schema, and the first one opened
 * by an instance also triggers a one-time row repair. EnsureCreated only opens and disposes a
 * connection to run these steps.
 */
using Microsoft.Data.Sqlite;

namespace MailAnalyzer.Storage.Sqlite;

public sealed class SqliteAnalysisDatabase
{
    private readonly string _connectionString;
    private int _startupCheckDone;

    public SqliteAnalysisDatabase(SqliteStorageOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.DatabasePath))
        {
            throw new ArgumentException("DatabasePathが指定されていません。", nameof(options));
        }

        // Relative paths resolve against the current directory at construction, so later directory
        // changes do not move the file.
        DatabasePath = Path.GetFullPath(options.DatabasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            ForeignKeys = true
        }.ToString();
    }

    public string DatabasePath { get; }

    public SqliteConnection OpenConnection()
    {
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            SqliteSchema.EnsureLatest(connection);
            RunStartupCheckOnce(connection);
            return connection;
        }
        catch
        {
            // If opening or schema setup fails, the connection is disposed before rethrowing, so
            // callers only own connections that succeeded.
            connection.Dispose();
            throw;
        }
    }

    private void RunStartupCheckOnce(SqliteConnection connection)
    {
        // The flag is set before the repair runs, so only the first caller on any thread runs it,
        // and it is never retried.
        if (Interlocked.Exchange(ref _startupCheckDone, 1) != 0)
        {
            return;
        }

        try
        {
            SqliteSchema.RepairMissingRows(connection);
        }
        catch (Exception)
        {
        }
    }

    public void EnsureCreated()
    {
        using var connection = OpenConnection();
    }
}
