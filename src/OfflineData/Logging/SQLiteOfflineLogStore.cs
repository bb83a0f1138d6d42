using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.OfflineData.Base;

namespace TELTATRO.MobileInfrastructure.OfflineData.Logging;

/// <summary>
/// SQLite implementation of <see cref="IOfflineLogStore"/> that stores log entries locally on the device.
/// The backing store for offline log entries.
/// </summary>
public class SQLiteOfflineLogStore : SqliteStorageBase, IOfflineLogStore
{
    #region Private Fields

    private readonly string _databasePath;
    private readonly IErrorLogger _errorLogger;
    private readonly Lazy<IDeviceRegistrationManager> _deviceRegistrationManager;
    private const string LogsTableName = "OfflineLogs";

    #endregion
    
    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="SQLiteOfflineLogStore"/> class.
    /// </summary>
    /// <param name="databasePath">The path to the SQLite database file.</param>
    /// <param name="errorLogger">Error logger for recording errors.</param>
    /// <param name="deviceRegistrationManager">Device registration manager to use to find out who the current local device is. MAY 
    /// NOT BE LAZY! Device registration manager must come fresh out of DI to ensure that it's already injected with its own dependencies.,</param>
    public SQLiteOfflineLogStore(
        string databasePath,
        IErrorLogger errorLogger,
        IDeviceRegistrationManager deviceRegistrationManager)
        : base(databasePath, errorLogger)
    {
        _databasePath = databasePath;
        _errorLogger = errorLogger;
        // The instance is wrapped only so both constructors share one field; it is already built,
        // so nothing is deferred.
        _deviceRegistrationManager = new Lazy<IDeviceRegistrationManager>(() => deviceRegistrationManager);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SQLiteOfflineLogStore"/> class.
    /// </summary>
    /// <param name="databasePath">The path to the SQLite database file.</param>
    /// <param name="errorLogger">Error logger for recording errors.</param>
    /// <param name="deviceRegistrationManagerFactory">Factory for obtaining the 
    /// device registration manager.</param>
    public SQLiteOfflineLogStore(
        string databasePath,
        IErrorLogger errorLogger,
        Func<IDeviceRegistrationManager> deviceRegistrationManagerFactory)
        : base(databasePath, errorLogger)
    {
        _databasePath = databasePath;
        _errorLogger = errorLogger;
        // The factory runs on the first log call, not here, which lets the store be built before
        // the device registration manager can be resolved.
        _deviceRegistrationManager = new Lazy<IDeviceRegistrationManager>(deviceRegistrationManagerFactory);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Adds an error log entry to the local store.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="logMetaData">Metadata to be associated with log entry to describe details or context around the log entry.</param>
    /// <param name="exception">Optional exception associated with the error.</param>
    /// <param name="associatedObject">Optional object related to the error.</param>
    public async Task AddErrorLog(
        string message, 
        LogMetaData logMetaData,
        Exception? exception = null,
        object? associatedObject = null)
    {
        // A missing registration gives a null code, which is stored as "UNKNOWN DEVICE" because
        // the DeviceCode column is NOT NULL.
        var deviceCode = (await _deviceRegistrationManager.Value.GetLocalDeviceRegistration())?.DeviceCode;
        
        var logEntry = new MobileLogEntry
        {
            ID = Guid.NewGuid(),
            TenantCode = logMetaData.TenantCode ?? string.Empty,
            DeviceCode = deviceCode ?? "UNKNOWN DEVICE",
            CorrelationID = logMetaData.CorrelationID,
            Level = LogLevel.Error,
            Message = message,
            StackTrace = exception?.StackTrace ?? exception?.ToString(),
            AssociatedObjectJson = associatedObject is not null ? SerializeObject(associatedObject) : null,
            Tags = logMetaData.Tags ?? new List<string>(),
            DateCreated = DateTime.UtcNow,
        };

        await InsertLogEntry(logEntry);
    }

    /// <summary>
    /// Adds a warning log entry to the local store.
    /// </summary>
    /// <param name="message">The warning message.</param>
    /// <param name="logMetaData">Metadata to be associated with log entry to describe details or context around the log entry.</param>
    /// <param name="associatedObject">Optional object related to the warning.</param>
    public async Task AddWarningLog(
        string message, 
        LogMetaData logMetaData,
        object? associatedObject = null)
    {
        var deviceCode = (await _deviceRegistrationManager.Value.GetLocalDeviceRegistration())?.DeviceCode;
        
        var logEntry = new MobileLogEntry
        {
            ID = Guid.NewGuid(),
            TenantCode = logMetaData.TenantCode ?? string.Empty,
            CorrelationID = logMetaData.CorrelationID,
            Level = LogLevel.Warning,
            Message = message,
            DeviceCode = deviceCode ?? "UNKNOWN DEVICE",
            AssociatedObjectJson = associatedObject is not null ? SerializeObject(associatedObject) : null,
            Tags = logMetaData.Tags ?? new List<string>(),
            DateCreated = DateTime.UtcNow
        };

        await InsertLogEntry(logEntry);
    }

    /// <summary>
    /// Adds an info log entry to the local store.
    /// </summary>
    /// <param name="message">The info message.</param>
    /// <param name="logMetaData">Metadata to be associated with log entry to describe details or context around the log entry.</param>
    public async Task AddInfoLog(
        string message, 
        LogMetaData logMetaData)
    {
        var deviceCode = (await _deviceRegistrationManager.Value.GetLocalDeviceRegistration())?.DeviceCode;
        
        var logEntry = new MobileLogEntry
        {
            ID = Guid.NewGuid(),
            TenantCode = logMetaData.TenantCode ?? string.Empty,
            DeviceCode = deviceCode ?? "UNKNOWN DEVICE",
            CorrelationID = logMetaData.CorrelationID,
            Level = LogLevel.Info,
            Message = message,
            Tags = logMetaData.Tags ?? new List<string>(),
            DateCreated = DateTime.UtcNow
        };

        await InsertLogEntry(logEntry);
    }

    /// <summary>
    /// Gets all log entries in the local store.
    /// </summary>
    public async Task<IEnumerable<MobileLogEntry>> GetAll()
    {
        return await ExecuteWithRetry(async connection =>
        {
            var entries = new List<MobileLogEntry>();
            
            using var cmd = connection.CreateCommand();
            // Ordering by the text column is chronological only because InsertLogEntry writes a
            // fixed-width, zero-padded format.
            cmd.CommandText = @"
                    SELECT ID, TenantCode, DeviceCode, CorrelationID, Level, Message, 
                           StackTrace, AssociatedObjectJson, Tags, DateCreated 
                    FROM OfflineLogs 
                    ORDER BY DateCreated ASC";
            
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                entries.Add(ReadLogEntry(reader));
            }

            return entries;
        });
    }

    /// <summary>
    /// Deletes log entries that have been successfully synced.
    /// </summary>
    /// <param name="logIDs">The log IDs to delete.</param>
    public async Task DeleteSynced(IEnumerable<Guid> logIDs)
    {
        // The list is materialized once so the empty check and the delete loop do not enumerate
        // the source twice.
        var logIDsList = logIDs.ToList();
        if (!logIDsList.Any())
        {
            return;
        }

        await ExecuteWithRetry(async connection =>
        {
            // All deletes share one transaction, so a failure part way leaves every entry in place
            // for the next sync, and an unknown ID only deletes zero rows.
            using var transaction = connection.BeginTransaction();
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                
                foreach (var logID in logIDsList)
                {
                    cmd.CommandText = "DELETE FROM OfflineLogs WHERE ID = @id";
                    // The same command is reused per ID, so its parameters are cleared before the
                    // next one is bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@id", logID.ToString());
                    
                    await cmd.ExecuteNonQueryAsync();
                }
                
                transaction.Commit();
                ErrorLogger.AddToSystemLog($"Deleted {logIDsList.Count} synced log entries", LogMetaData.None);
                
                return true;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        });
    }

    /// <summary>
    /// Gets the count of log entries in the local store.
    /// </summary>
    public async Task<int> GetCount()
    {
        return await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM OfflineLogs";
            
            var result = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(result);
        });
    }

    /// <summary>
    /// Clears all log entries from the local store.
    /// </summary>
    public async Task Clear()
    {
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM OfflineLogs";
            
            await cmd.ExecuteNonQueryAsync();
            
            ErrorLogger.AddToSystemLog("Cleared all offline logs", LogMetaData.None);
            
            return true;
        });
    }

    /// <summary>
    /// Purges log entries older than the specified age.
    /// </summary>
    /// <param name="olderThan">Delete logs older than this timespan.</param>
    /// <returns>Number of logs deleted.</returns>
    public async Task<int> PurgeOld(TimeSpan olderThan)
    {
        // The cutoff is UTC and written in the same format as DateCreated, so the string
        // comparison in SQL orders correctly; for example, a 7-day span at 2024-05-10 12:00:00.000
        // deletes rows before 2024-05-03 12:00:00.000.
        var cutoffDate = DateTime.UtcNow.Subtract(olderThan);
        
        return await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM OfflineLogs WHERE DateCreated < @cutoffDate";
            cmd.Parameters.AddWithValue("@cutoffDate", cutoffDate.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            
            var deletedCount = await cmd.ExecuteNonQueryAsync();
            
            if (deletedCount > 0)
            {
                ErrorLogger.AddToSystemLog($"Purged {deletedCount} log entries older than {cutoffDate}", LogMetaData.None);
            }
            
            return deletedCount;
        });
    }

    #endregion
    
    #region Protected Methods

    /// <inheritdoc />
    protected override void InitializeDatabase()
    {
        // InitializeDatabase is synchronous, so the async table setup is blocked on here.
        EnsureTableExists(LogsTableName, @"
                CREATE TABLE IF NOT EXISTS OfflineLogs (
                    ID TEXT PRIMARY KEY,
                    TenantCode TEXT NOT NULL,
                    DeviceCode TEXT NOT NULL,
                    CorrelationID TEXT,
                    Level INTEGER NOT NULL,
                    Message TEXT NOT NULL,
                    StackTrace TEXT,
                    AssociatedObjectJson TEXT,
                    Tags TEXT,
                    DateCreated TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS IX_OfflineLogs_DateCreated ON OfflineLogs(DateCreated);
                CREATE INDEX IF NOT EXISTS IX_OfflineLogs_Level ON OfflineLogs(Level);
                CREATE INDEX IF NOT EXISTS IX_OfflineLogs_TenantCode ON OfflineLogs(TenantCode);
            ").GetAwaiter().GetResult();
    }
    #endregion
    
    #region Private Methods

    /// <summary>
    /// Inserts a log entry into the local store.
    /// </summary>
    private async Task InsertLogEntry(MobileLogEntry entry)
    {
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO OfflineLogs 
                    (ID, TenantCode, DeviceCode, CorrelationID, Level, Message, 
                     StackTrace, AssociatedObjectJson, Tags, DateCreated)
                    VALUES 
                    (@id, @tenantCode, @deviceCode, @correlationID, @level, @message, 
                     @stackTrace, @associatedObjectJson, @tags, @createdAt)";
            
            cmd.Parameters.AddWithValue("@id", entry.ID.ToString());
            cmd.Parameters.AddWithValue("@tenantCode", entry.TenantCode);
            cmd.Parameters.AddWithValue("@deviceCode", entry.DeviceCode);
            cmd.Parameters.AddWithValue("@correlationID", entry.CorrelationID ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@level", (int)entry.Level);
            cmd.Parameters.AddWithValue("@message", entry.Message);
            cmd.Parameters.AddWithValue("@stackTrace", entry.StackTrace ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@associatedObjectJson", entry.AssociatedObjectJson ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@tags", SerializeTags(entry.Tags));
            // Milliseconds are kept and the format is fixed width so that text comparison in ORDER
            // BY and PurgeOld matches time order.
            cmd.Parameters.AddWithValue("@createdAt", entry.DateCreated.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            
            await cmd.ExecuteNonQueryAsync();
            return true;
        });
    }
    
    /// <summary>
    /// Reads a log entry from the database reader.
    /// </summary>
    private MobileLogEntry ReadLogEntry(SqliteDataReader reader)
    {
#pragma warning disable IDE0064
        return new MobileLogEntry
        {
            ID = Guid.Parse(reader.GetString(reader.GetOrdinal("ID"))),
            TenantCode = reader.GetString(reader.GetOrdinal("TenantCode")),
            DeviceCode = reader.GetString(reader.GetOrdinal("DeviceCode")),
            CorrelationID = reader.IsDBNull(reader.GetOrdinal("CorrelationID")) ? null : 
                reader.GetString(reader.GetOrdinal("CorrelationID")),
            Level = (LogLevel)reader.GetInt32(reader.GetOrdinal("Level")),
            Message = reader.GetString(reader.GetOrdinal("Message")),
            StackTrace = reader.IsDBNull(reader.GetOrdinal("StackTrace")) ? null : 
                reader.GetString(reader.GetOrdinal("StackTrace")),
            AssociatedObjectJson = reader.IsDBNull(reader.GetOrdinal("AssociatedObjectJson")) ? null : 
                reader.GetString(reader.GetOrdinal("AssociatedObjectJson")),
            Tags = DeserializeTags(reader.GetString(reader.GetOrdinal("Tags"))),
            DateCreated = DateTime.Parse(reader.GetString(reader.GetOrdinal("DateCreated"))),
        };
#pragma warning restore IDE0064
    }

    /// <summary>
    /// Serializes an object to JSON, handling potential serialization errors.
    /// </summary>
    private string SerializeObject(object obj)
    {
        try
        {
            return JsonConvert.SerializeObject(obj);
        }
        catch (Exception ex)
        {
            ErrorLogger.AddToErrorLog(ex, "SQLiteOfflineLogStore: Failed to serialize associated object", LogMetaData.None);
            // A serialization failure falls back to ToString so the log entry is still written,
            // just without JSON for the object.
            return obj.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Serializes tags for storage.
    /// </summary>
    private string SerializeTags(IEnumerable<string>? tags)
    {
        return JsonConvert.SerializeObject(tags ?? new List<string>());
    }

    /// <summary>
    /// Deserializes tags from storage.
    /// </summary>
    private IEnumerable<string> DeserializeTags(string tagsJson)
    {
        try
        {
            // Unreadable tag JSON yields an empty list, so one bad row does not stop GetAll from
            // returning the rest.
            return JsonConvert.DeserializeObject<List<string>>(tagsJson) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }
    #endregion
}
