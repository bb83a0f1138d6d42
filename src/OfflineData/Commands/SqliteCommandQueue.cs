/*
 * Keeps outgoing HTTP requests in a SQLite table until they can be sent. Enqueue stores a row as
 * Queued with an earliest send time, and the ready query returns Queued or FailedTemporarily rows
 * whose time has passed, earliest first. A processor claims one row with a conditional update; the
 * row is then deleted once sent or, through UpdateForRetry, rescheduled with a later time and a
 * raised retry count. Every operation after setup goes through the base class's ExecuteWithRetry,
 * which hands it a connection, and all times are stored as round-trip "O" text that the SQL
 * compares as strings.
 */
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.OfflineData.Base;
using Microsoft.Data.Sqlite;

namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

public class SqliteCommandQueue : SqliteStorageBase, IOfflineCommandQueue
{
    public SqliteCommandQueue(
        string databasePath,
        IErrorLogger errorLogger) : base(databasePath, errorLogger)
    {
    }
    
    /// <summary>
    /// CREATE ... IF NOT EXISTS lets this run on every start without touching existing rows, and
    /// both statements run in the single ExecuteNonQuery call.
    /// </summary>
    protected override void InitializeDatabase()
    {
        using var connection = CreateConnection();
        using var command = connection.CreateCommand();
        
        // The index covers the send-time and status columns that the ready query filters and sorts
        // on.
        command.CommandText = """
                                              
                                              CREATE TABLE IF NOT EXISTS HttpWorkItems (
                                                  ID TEXT PRIMARY KEY,
                                                  TenantCode TEXT NOT NULL,
                                                  HttpClientName TEXT NOT NULL,
                                                  FriendlyCommandName TEXT NOT NULL,
                                                  Endpoint TEXT NOT NULL,
                                                  BodyJson TEXT NOT NULL,
                                                  DateCreated TEXT NOT NULL,
                                                  DoNotSendBeforeDateTime TEXT NOT NULL,
                                                  RetryCount INTEGER DEFAULT 0,
                                                  LastError TEXT,
                                                  Status INTEGER DEFAULT 0
                                              );
                                              
                                              CREATE INDEX IF NOT EXISTS idx_workitems_ready 
                                              ON HttpWorkItems(DoNotSendBeforeDateTime, Status);
                                              """;
        
        command.ExecuteNonQuery();
    }
    
    /// <summary>
    /// The ID is generated here rather than by SQLite, so it can be returned directly while the
    /// value from ExecuteWithRetry is discarded.
    /// </summary>
    public async Task<Guid> EnqueueHttpWork(
        string tenantCode,
        string httpClientName,
        string friendlyCommandName,
        string endpoint,
        string bodyJson,
        DateTime? processAfter = null)
    {
        // A null processAfter uses the current UTC time, so the item is ready at once.
        var workItem = new GenericHttpWorkItem
        {
            ID = Guid.NewGuid(),
            TenantCode = tenantCode,
            HttpClientName = httpClientName,
            FriendlyCommandName = friendlyCommandName,
            Endpoint = endpoint,
            BodyJson = bodyJson,
            DateCreated = DateTime.UtcNow,
            DoNotSendBeforeDateTime = processAfter ?? DateTime.UtcNow,
            Status = CommandProcessingStatus.Queued
        };
        
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                                          INSERT INTO HttpWorkItems 
                                          (ID, TenantCode, HttpClientName, FriendlyCommandName, Endpoint, 
                                           BodyJson, DateCreated, DoNotSendBeforeDateTime, RetryCount, Status)
                                          VALUES 
                                          (@id, @tenant, @client, @name, @endpoint, 
                                           @body, @created, @sendAfter, 0, @status)
                                          """;
            
            cmd.Parameters.AddWithValue("@id", workItem.ID.ToString());
            cmd.Parameters.AddWithValue("@tenant", tenantCode);
            cmd.Parameters.AddWithValue("@client", httpClientName);
            cmd.Parameters.AddWithValue("@name", friendlyCommandName);
            cmd.Parameters.AddWithValue("@endpoint", endpoint);
            cmd.Parameters.AddWithValue("@body", bodyJson);
            // For UTC values this fixed-width "O" text sorts lexically in time order, which the
            // ready query's <= comparison and ORDER BY rely on.
            cmd.Parameters.AddWithValue("@created", workItem.DateCreated.ToString("O"));
            cmd.Parameters.AddWithValue("@sendAfter", workItem.DoNotSendBeforeDateTime.ToString("O"));
            cmd.Parameters.AddWithValue("@status", (int)workItem.Status);
            
            await cmd.ExecuteNonQueryAsync();
            return workItem.ID;
        });
        
        return workItem.ID;
    }
    
    /// <summary>
    /// Returns at most maxCount rows whose send time has passed, earliest due first. It only reads
    /// and claims nothing, so two callers can receive the same rows.
    /// </summary>
    public async Task<IEnumerable<GenericHttpWorkItem>> GetCommandsThatAreReadyForProcessing(int maxCount = 10)
    {
        return await ExecuteWithRetry(async connection =>
        {
            var items = new List<GenericHttpWorkItem>();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                                          SELECT * FROM HttpWorkItems 
                                          WHERE DoNotSendBeforeDateTime <= @now 
                                          AND Status IN (@queued, @failed)
                                          ORDER BY DoNotSendBeforeDateTime
                                          LIMIT @limit
                                          """;
            
            // Example: at 10:00 UTC, Queued rows due at 09:55 and 10:05 give only the 09:55 row,
            // and a FailedTemporarily row due at 09:58 would come after it.
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("@queued", (int)CommandProcessingStatus.Queued);
            cmd.Parameters.AddWithValue("@failed", (int)CommandProcessingStatus.FailedTemporarily);
            cmd.Parameters.AddWithValue("@limit", maxCount);
            
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                items.Add(MapToWorkItem(reader));
            }
            
            return items;
        });
    }
    
    /// <summary>
    /// Every row in any status, newest created first.
    /// </summary>
    public async Task<IEnumerable<GenericHttpWorkItem>> GetAll()
    {
        return await ExecuteWithRetry(async connection =>
        {
            var items = new List<GenericHttpWorkItem>();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM HttpWorkItems ORDER BY DateCreated DESC";
            
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                items.Add(MapToWorkItem(reader));
            }
            
            return items;
        });
    }
    
    /// <summary>
    /// An unknown ID deletes nothing and raises no error.
    /// </summary>
    public async Task Delete(Guid workItemID)
    {
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM HttpWorkItems WHERE ID = @id";
            cmd.Parameters.AddWithValue("@id", workItemID.ToString());
            
            await cmd.ExecuteNonQueryAsync();
            return true;
        });
    }
    
    /// <summary>
    /// Moves the send time to retryAfter, adds one to RetryCount and replaces LastError. The
    /// FailedTemporarily status lets the ready query pick the row again once that time passes. The
    /// row is matched on ID alone, unlike in UpdateStatus.
    /// </summary>
    public async Task UpdateForRetry(Guid workItemID, DateTime retryAfter, string errorMessage)
    {
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                                          UPDATE HttpWorkItems 
                                          SET DoNotSendBeforeDateTime = @retryAfter,
                                              RetryCount = RetryCount + 1,
                                              LastError = @error,
                                              Status = @status
                                          WHERE ID = @id
                                          """;
            
            cmd.Parameters.AddWithValue("@retryAfter", retryAfter.ToString("O"));
            cmd.Parameters.AddWithValue("@error", errorMessage);
            cmd.Parameters.AddWithValue("@status", (int)CommandProcessingStatus.FailedTemporarily);
            cmd.Parameters.AddWithValue("@id", workItemID.ToString());

            await cmd.ExecuteNonQueryAsync();
            return true;
        });
    }
    
    /// <summary>
    /// Counts every row regardless of status, tenant or send time, so items being processed or
    /// scheduled for later are included.
    /// </summary>
    public async Task<int> GetPendingCount()
    {
        return await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM HttpWorkItems";
            // COUNT(*) comes back as a 64-bit integer object, which Convert narrows to int; an
            // empty table gives 0.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        });
    }
    
    /// <summary>
    /// Empties the table for all tenants.
    /// </summary>
    public async Task Clear()
    {
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM HttpWorkItems";
            await cmd.ExecuteNonQueryAsync();
            return true;
        });
    }
    
    /// <summary>
    /// Takes the earliest ready item and saves it as Processing for this processor; the update only
    /// succeeds while the row still has the status it was read with, so two processors never
    /// claim the same item.
    /// </summary>
    public async Task<GenericHttpWorkItem?> GetNextAvailableHttpWork(string processorId)
    {
        // Reads a single ready row; when none is ready, null is returned.
        var workItem = (await GetCommandsThatAreReadyForProcessing(1)).FirstOrDefault();
        if (workItem == null)
            return null;

        // Saved before TryClaimForProcessing, which changes workItem.Status.
        var readStatus = workItem.Status;
        // If the item refuses the claim, null is returned without trying any other ready item.
        if (!workItem.TryClaimForProcessing(processorId))
            return null;

        var claimed = await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE HttpWorkItems SET Status = @status WHERE ID = @id AND Status = @readStatus";
            cmd.Parameters.AddWithValue("@status", (int)workItem.Status);
            cmd.Parameters.AddWithValue("@id", workItem.ID.ToString());
            cmd.Parameters.AddWithValue("@readStatus", (int)readStatus);
            // Exactly one affected row means this call won; zero means the row's status changed
            // after it was read.
            return await cmd.ExecuteNonQueryAsync() == 1;
        });

        // A lost update means another processor took that item; the next ready one is tried.
        return claimed ? workItem : await GetNextAvailableHttpWork(processorId);
    }

    /// <summary>
    /// Sent items are deleted; there is no completed state.
    /// </summary>
    public Task MarkAsCompleted(Guid workItemId, string tenantCode) => Delete(workItemId);

    /// <summary>
    /// Matches on both ID and tenant, so a wrong tenant code updates nothing. A null errorMessage
    /// writes NULL and clears any earlier LastError.
    /// </summary>
    public async Task UpdateStatus(Guid workItemId, string tenantCode, CommandProcessingStatus status, string? errorMessage = null, int minutesToRetry = default)
    {
        await ExecuteWithRetry(async connection =>
        {
            using var cmd = connection.CreateCommand();
            // The send time moves only when status is Failed. Example: Failed with minutesToRetry
            // 5 at 10:00 UTC sets it to 10:05, and the default of 0 sets it to now. The ready
            // query selects only Queued and FailedTemporarily, so it does not return a Failed row
            // whatever its time.
            cmd.CommandText = """
                                          UPDATE HttpWorkItems
                                          SET Status = @status,
                                              LastError = @error,
                                              DoNotSendBeforeDateTime = CASE WHEN @status = @failed THEN @retryAfter ELSE DoNotSendBeforeDateTime END
                                          WHERE ID = @id AND TenantCode = @tenant
                                          """;
            cmd.Parameters.AddWithValue("@status", (int)status);
            // DBNull stores SQL NULL when no message is given.
            cmd.Parameters.AddWithValue("@error", errorMessage ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@failed", (int)CommandProcessingStatus.Failed);
            cmd.Parameters.AddWithValue("@retryAfter", DateTime.UtcNow.AddMinutes(minutesToRetry).ToString("O"));
            cmd.Parameters.AddWithValue("@id", workItemId.ToString());
            cmd.Parameters.AddWithValue("@tenant", tenantCode);

            await cmd.ExecuteNonQueryAsync();
            return true;
        });
    }

    /// <summary>
    /// Keys are the enum member names, and a stored number with no member becomes its digits.
    /// Statuses with no rows for the tenant are absent rather than zero.
    /// </summary>
    public async Task<Dictionary<string, int>> GetStatusCounts(string tenantCode)
    {
        return await ExecuteWithRetry(async connection =>
        {
            var counts = new Dictionary<string, int>();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT Status, COUNT(*) FROM HttpWorkItems WHERE TenantCode = @tenant GROUP BY Status";
            cmd.Parameters.AddWithValue("@tenant", tenantCode);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                counts[((CommandProcessingStatus)reader.GetInt32(0)).ToString()] = reader.GetInt32(1);
            }

            return counts;
        });
    }

    /// <summary>
    /// Same count as GetPendingCount: all rows, not only those ready to send.
    /// </summary>
    public Task<int> GetOutstandingCount() => GetPendingCount();

    /// <summary>
    /// Pages through all rows, oldest created first; for example, take 20 with skip 40 returns the
    /// 41st to 60th rows.
    /// </summary>
    public async Task<IEnumerable<GenericHttpWorkItem>> GetOutstandingQueueItems(int take, int skip)
    {
        return await ExecuteWithRetry(async connection =>
        {
            var items = new List<GenericHttpWorkItem>();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM HttpWorkItems ORDER BY DateCreated LIMIT @take OFFSET @skip";
            cmd.Parameters.AddWithValue("@take", take);
            cmd.Parameters.AddWithValue("@skip", skip);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                items.Add(MapToWorkItem(reader));
            }

            return items;
        });
    }

    /// <summary>
    /// Columns are looked up by name because the queries use SELECT *, so column order in the table
    /// does not matter.
    /// </summary>
    private GenericHttpWorkItem MapToWorkItem(SqliteDataReader reader)
    {
        // RoundtripKind keeps the UTC kind that the "O" text records. LastError is the only
        // nullable text column; the others are NOT NULL in the schema and are read without a null
        // check.
        return new GenericHttpWorkItem
        {
            ID = Guid.Parse(reader.GetString(reader.GetOrdinal("ID"))),
            TenantCode = reader.GetString(reader.GetOrdinal("TenantCode")),
            HttpClientName = reader.GetString(reader.GetOrdinal("HttpClientName")),
            FriendlyCommandName = reader.GetString(reader.GetOrdinal("FriendlyCommandName")),
            Endpoint = reader.GetString(reader.GetOrdinal("Endpoint")),
            BodyJson = reader.GetString(reader.GetOrdinal("BodyJson")),
            DateCreated = DateTime.Parse(reader.GetString(reader.GetOrdinal("DateCreated")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            DoNotSendBeforeDateTime = DateTime.Parse(reader.GetString(reader.GetOrdinal("DoNotSendBeforeDateTime")), null, System.Globalization.DateTimeStyles.RoundtripKind),
            RetryCount = reader.GetInt32(reader.GetOrdinal("RetryCount")),
            LastError = reader.IsDBNull(reader.GetOrdinal("LastError")) 
                ? null 
                : reader.GetString(reader.GetOrdinal("LastError")),
            Status = (CommandProcessingStatus)reader.GetInt32(reader.GetOrdinal("Status"))
        };
    }
}
