using TELTATRO.Common.Logging;
using Microsoft.Data.Sqlite;

namespace TELTATRO.MobileInfrastructure.OfflineData.Base;

public abstract class SqliteStorageBase
{
    protected readonly string DatabasePath;
    protected readonly IErrorLogger ErrorLogger;
    /// <summary>
    /// The lock is per instance, so two instances on the same file are not serialized by it.
    /// Between them, only the SQLite busy_timeout applies.
    /// </summary>
    protected readonly SemaphoreSlim ConnectionLock = new(1, 1);

    protected virtual int CommandTimeoutSeconds => 10;
    protected virtual int BusyTimeoutMilliseconds => 5000;

    protected SqliteStorageBase(string databasePath, IErrorLogger errorLogger)
    {
        DatabasePath = databasePath;
        ErrorLogger = errorLogger;

        // Ensure directory exists
        var directory = Path.GetDirectoryName(databasePath);
        // The directory is empty when the path is a bare file name, and nothing is created then.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // Initialize database schema
        InitializeDatabase();
    }

    /// <summary>
    /// This is called from the base constructor, before the derived constructor body runs, so an
    /// implementation cannot rely on fields that body assigns. It is also called again after a
    /// corruption rebuild.
    /// </summary>
    protected abstract void InitializeDatabase();

    protected virtual SqliteConnection CreateConnection()
    {
        // With the defaults and the path "/data/app.db", this gives "Data
        // Source=/data/app.db;Default Timeout=10".
        var connection = new SqliteConnection($"Data Source={DatabasePath};Default Timeout={CommandTimeoutSeconds}");
        connection.Open();

        // Enable WAL mode, increase busy timeout and optimize pragmas; a failing pragma closes the
        // connection before the error reaches the caller
        try
        {
            using var pragma = connection.CreateCommand();
            pragma.CommandTimeout = CommandTimeoutSeconds;
            pragma.CommandText = $"PRAGMA busy_timeout={BusyTimeoutMilliseconds};";
            pragma.ExecuteNonQuery();
            // WAL mode keeps "-wal" and "-shm" files next to the database. HandleCorruption
            // deletes these.
            pragma.CommandText = "PRAGMA journal_mode=WAL;";
            pragma.ExecuteNonQuery();
            pragma.CommandText = "PRAGMA temp_store=MEMORY;";
            pragma.ExecuteNonQuery();
            pragma.CommandText = "PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }
        catch
        {
            // Cleared from the pool first, so disposing closes the file instead of keeping it for reuse.
            SqliteConnection.ClearPool(connection);
            connection.Dispose();
            throw;
        }

        return connection;
    }

    protected async Task<T> ExecuteWithRetry<T>(Func<SqliteConnection, Task<T>> operation)
    {
        await ConnectionLock.WaitAsync();
        try
        {
            SqliteConnection connection;
            try
            {
                connection = CreateConnection();
                try
                {
                    // The result is awaited inside the try, so the connection is disposed only
                    // after the operation has finished. The operation must not keep the connection
                    // past its task.
                    return await operation(connection);
                }
                finally
                {
                    connection?.Dispose();
                }
            }
            catch (SqliteException ex) when (IsCorruption(ex))
            {
                // The catch covers failures from CreateConnection as well as from the operation.
                // Only corruption errors trigger the rebuild. The operation may run twice, so it
                // must tolerate being repeated. A failure on the second run propagates. The lock
                // stays held throughout.
                await HandleCorruption();
                connection = CreateConnection();
                try
                {
                    return await operation(connection);
                }
                finally
                {
                    connection?.Dispose();
                }
            }
        }
        finally
        {
            ConnectionLock.Release();
        }
    }

    protected virtual async Task HandleCorruption()
    {
        ErrorLogger.AddToErrorLog($"SQLite corruption detected in {Path.GetFileName(DatabasePath)}, rebuilding...",
            LogMetaData.None);
        // The UTC ticks suffix keeps one rebuild's copy from clashing with another's.
        var corruptPath = $"{DatabasePath}.corrupt.{DateTime.UtcNow.Ticks}";
        File.Move(DatabasePath, corruptPath);
        if (File.Exists($"{DatabasePath}-wal")) File.Delete($"{DatabasePath}-wal");
        if (File.Exists($"{DatabasePath}-shm")) File.Delete($"{DatabasePath}-shm");
        // The schema is recreated on a new, empty file. Earlier data remains only in the renamed
        // ".corrupt" copy.
        InitializeDatabase();
    }

    protected bool IsCorruption(SqliteException ex)
    {
        // These two codes cover SQLite's corrupt-database and not-a-database errors. The message
        // checks also catch corruption that is reported with a different code.
        return ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT ||
               ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB ||
               ex.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase);
    }

    protected async Task EnsureTableExists(string tableName, string createTableSQL)
    {
        // This runs through ExecuteWithRetry, so it takes ConnectionLock and gets the same single
        // corruption retry. The SQL is executed exactly as supplied.
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandTimeout = CommandTimeoutSeconds;
            cmd.CommandText = createTableSQL;
            await cmd.ExecuteNonQueryAsync();
            return true;
        });
    }
}
