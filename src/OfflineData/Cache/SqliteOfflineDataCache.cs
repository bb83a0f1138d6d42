/*
 * Keeps a SQLite cache of JSON-serialized entities in one CachedItems table, grouping rows into
 * lists keyed by the entity type's simple name. Every public operation passes its SQL work to
 * ExecuteWithRetry from the base class, which supplies the connection. Reads turn rows back into
 * objects with Newtonsoft.Json, and writes stamp UTC timestamps as sortable text. A whole-list
 * save replaces a list inside a transaction, while a single save inserts or updates by ID. Rows
 * can be flagged as PII, counted per list and purged together, and each purge is recorded in an
 * audit table that is created the first time it is needed.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.MobileInfrastructure.OfflineData.Base;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System.Reflection;

namespace TELTATRO.MobileInfrastructure.OfflineData.Cache
{
	
	internal class SqliteOfflineDataCache : SqliteStorageBase, IOfflineDataCache
	{
        /// <summary>
        /// Age limit for a list. IsExpired uses it when no custom expiry is given, and both
        /// cache-info methods always use it.
        /// </summary>
        private readonly TimeSpan _defaultExpiry = TimeSpan.FromHours(24);

        public SqliteOfflineDataCache(string databasePath, IErrorLogger errorLogger)
            : base(databasePath, errorLogger)
        {
        }

        /// <summary>
        /// Uses the simple type name without the namespace, so two entity types with the same name
        /// in different namespaces read and write the same list.
        /// </summary>
        private static string GetDataListName<T>()
        {
            return typeof(T).Name; 
        }

        public async Task<T?> GetByID<T>(Guid id) where T : PersistableEntityMinimal, new()
        {
            var dataListName = GetDataListName<T>();
            
            return await ExecuteWithRetry(async connection =>
            {
                var command = connection.CreateCommand();
                command.CommandText = @"
                    SELECT ItemData 
                    FROM CachedItems 
                    WHERE DataListName = @dataListName AND ID = @id";
                
                command.Parameters.AddWithValue("@dataListName", dataListName);
                command.Parameters.AddWithValue("@id", id.ToString());
                
                // Gives null when no row matches, so the empty check below covers both a missing
                // row and empty stored text.
                var result = await command.ExecuteScalarAsync();
                var itemData = result as string;
                
                if (string.IsNullOrEmpty(itemData))
                    return null;

                // Update LastAccessedAt when reading LKG data
                await UpdateLastAccessedTime(connection, id);

                try
                {
                    return JsonConvert.DeserializeObject<T>(itemData);
                }
                catch (Exception ex)
                {
                    // A corrupt row is logged and reported as not found, never thrown to the
                    // caller.
                    ErrorLogger.AddToErrorLog(ex, "Failed to deserialize item from cache: " + dataListName);
                    return null;
                }
            });
        }

		public async Task<IEnumerable<T>> GetAll<T>() where T : PersistableEntityMinimal, new()
		{
			var dataListName = GetDataListName<T>();
			
			return await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				// There is no ORDER BY, so callers must not rely on the order of the returned
				// items.
				command.CommandText = @"
                    SELECT ItemData 
                    FROM CachedItems 
                    WHERE DataListName = @dataListName";
				
				command.Parameters.AddWithValue("@dataListName", dataListName);
				
				var results = new List<T>();
				using var reader = await command.ExecuteReaderAsync();
				
				while (await reader.ReadAsync())
				{
					// Each row is parsed on its own, so one unreadable row is logged as a warning
					// and skipped while the rest still load.
					try
					{
						var itemData = reader.GetString(0);
						var item = JsonConvert.DeserializeObject<T>(itemData);
						// JSON that deserializes to null, such as the literal null, is dropped
						// quietly.
						if (item != null)
							results.Add(item);
					}
					catch (Exception ex)
					{
						ErrorLogger.AddWarningToErrorLog("Failed to deserialize cached item in " + dataListName, ex);
					}
				}
				
				return results;
			});
		}

		public async Task<IEnumerable<T>> GetByField<T>(string fieldName, object value) where T : PersistableEntityMinimal, new()
		{
			// Loads and deserializes the whole list and then filters in memory, so the cost grows
			// with the list size, not with the number of matches.
			var allItems = await GetAll<T>();
			
			// Use reflection to filter by field
			var property = typeof(T).GetProperty(fieldName);
			if (property == null)
				return Enumerable.Empty<T>();

			// Where is lazy, so the filter runs only when the caller enumerates the result.
			return allItems.Where(item => 
			{
				var itemValue = property.GetValue(item);
				// Calls the stored value's own Equals. A null property value never matches, and a
				// boxed int 5 does not equal a boxed long 5.
				return itemValue?.Equals(value) == true;
			});
		}

		public async Task<T?> GetFirstByField<T>(string fieldName, object value) where T : PersistableEntityMinimal, new()
		{
			var results = await GetByField<T>(fieldName, value);
			// Enumerating here forces the lazy filter, and it stops at the first match.
			return results.FirstOrDefault();
		}

		public async Task Save<T>(IEnumerable<T> items) where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();

			await ExecuteWithRetry(async connection =>
			{
				// Clear existing data for this data list
				using var transaction = connection.BeginTransaction();
				
				try
				{
					// Clear existing data
					using var clearCommand = connection.CreateCommand();
					clearCommand.Transaction = transaction;
					clearCommand.CommandText = "DELETE FROM CachedItems WHERE DataListName = @dataListName";
					clearCommand.Parameters.AddWithValue("@dataListName", dataListName);
					await clearCommand.ExecuteNonQueryAsync();

                    // One timestamp is taken for the whole batch, so every row of the list gets
                    // identical created, updated and accessed times.
                    var now = DateTime.UtcNow;

                    // Insert new data
                    foreach (var item in items)
					{
						// The key comes from an ID or _id property found by reflection. When there
						// is neither, or its value is null, a fresh Guid is used, so that item
						// gets a new key on every save.
						var idProperty = item.GetType().GetProperty("ID") ?? item.GetType().GetProperty("_id");
						var id = idProperty?.GetValue(item)?.ToString() ?? Guid.NewGuid().ToString();
						var itemData = JsonConvert.SerializeObject(item);

						using var command = connection.CreateCommand();
						command.Transaction = transaction;
						// ID is the primary key for the whole table, not per list. A repeated ID
						// in items, or one already held by a row of another list, makes this
						// insert throw, which rolls back the whole batch. Every row starts with
						// HasPII = 0, so replacing a list clears its PII flags.
						command.CommandText = @"
                            INSERT INTO CachedItems (ID, ItemType, ItemData, DataListName, DateCreated, DateUpdated, LastAccessedAt, HasPII)
                            VALUES (@id, @itemType, @itemData, @dataListName, @dateCreated, @dateUpdated, @lastAccessedAt, 0)";

                        command.Parameters.AddWithValue("@id", id);
						command.Parameters.AddWithValue("@itemType", typeof(T).FullName);
						command.Parameters.AddWithValue("@itemData", itemData);
						command.Parameters.AddWithValue("@dataListName", dataListName);
						command.Parameters.AddWithValue("@dateCreated", now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
						command.Parameters.AddWithValue("@dateUpdated", now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        command.Parameters.AddWithValue("@lastAccessedAt", now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        
                        await command.ExecuteNonQueryAsync();
					}
					
					transaction.Commit();
                    // Enumerates items a second time just to count them for the log.
                    ErrorLogger.AddToSystemLog($"Saved {items.Count()} items to cache: {dataListName}");
                    return true;
				}
				catch (Exception ex)
				{
					// Rolls back the delete as well, so the earlier contents of the list survive a
					// failed save. The rethrow then reaches ExecuteWithRetry.
					transaction.Rollback();
					ErrorLogger.AddToErrorLog(ex, "Failed to save items to cache: " + dataListName);
					throw;
				}
			});
		}

		/// <summary>
		/// Inserts or replaces this one item; the other items of its list stay, and so does its
		/// PII flag.
		/// </summary>
		public async Task Save<T>(T item) where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();
			// The time is formatted once, outside the retried callback, so every attempt writes
			// the same stamp.
			var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");

			await ExecuteWithRetry(async connection =>
			{
				using var command = connection.CreateCommand();
				// On a conflict only ItemData, DateUpdated and LastAccessedAt change. DateCreated,
				// ItemType and DataListName keep their first values, even if the existing row
				// belongs to another list.
				command.CommandText = @"
                    INSERT INTO CachedItems (ID, ItemType, ItemData, DataListName, DateCreated, DateUpdated, LastAccessedAt, HasPII)
                    VALUES (@id, @itemType, @itemData, @dataListName, @now, @now, @now, 0)
                    ON CONFLICT(ID) DO UPDATE SET ItemData = excluded.ItemData, DateUpdated = excluded.DateUpdated, LastAccessedAt = excluded.LastAccessedAt";
				command.Parameters.AddWithValue("@id", item.ID.ToString());
				command.Parameters.AddWithValue("@itemType", typeof(T).FullName);
				command.Parameters.AddWithValue("@itemData", JsonConvert.SerializeObject(item));
				command.Parameters.AddWithValue("@dataListName", dataListName);
				command.Parameters.AddWithValue("@now", now);

				await command.ExecuteNonQueryAsync();
				return true;
			});
		}

		public async Task Delete<T>(Guid id) where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();
			
			await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				// Matches on both list name and ID, so the same Guid under a different type's list
				// is left in place. When no row matches, nothing happens.
				command.CommandText = "DELETE FROM CachedItems WHERE DataListName = @dataListName AND ID = @id";
				command.Parameters.AddWithValue("@dataListName", dataListName);
				command.Parameters.AddWithValue("@id", id.ToString());
				
				await command.ExecuteNonQueryAsync();
				return true;
			});
		}

		public async Task Clear<T>() where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();

			await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				command.CommandText = "DELETE FROM CachedItems WHERE DataListName = @dataListName";
				command.Parameters.AddWithValue("@dataListName", dataListName);

				// The row count is used only for the log line. Clearing an empty list is not an
				// error.
				var rowsAffected = await command.ExecuteNonQueryAsync();
				ErrorLogger.AddToSystemLog($"Cleared {rowsAffected} items from cache: {dataListName}");
				return true;
			});
		}

		public async Task ClearAll()
		{
            await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				command.CommandText = "DELETE FROM CachedItems";

				var rowsAffected = await command.ExecuteNonQueryAsync();
				ErrorLogger.AddToSystemLog($"Cleared all {rowsAffected} items from cache");
                return true;
			});
		}

		public async Task<bool> IsExpired<T>(TimeSpan? customExpiry = null) where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();
			// With the default, data last updated 25 hours ago counts as expired and data updated
			// 23 hours ago does not.
			var expiry = customExpiry ?? _defaultExpiry;

			return await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				// MAX over the text column works because the yyyy-MM-dd HH:mm:ss.fff format sorts
				// in the same order as time.
				command.CommandText = @"
                    SELECT MAX(DateUpdated) 
                    FROM CachedItems 
                    WHERE DataListName = @dataListName";

				command.Parameters.AddWithValue("@dataListName", dataListName);

				var result = await command.ExecuteScalarAsync() as string;
				
				// MAX over no rows gives NULL, so an empty list always counts as expired.
				if (string.IsNullOrEmpty(result))
					return true; // No data = expired

				if (DateTime.TryParse(result, out var lastUpdated))
				{
					// The parsed value has no DateTimeKind, and subtraction ignores Kind, so the
					// stored UTC text is compared directly with UtcNow.
					return DateTime.UtcNow - lastUpdated > expiry;
				}

				return true; // Invalid date = expired
			});
		}

		/// <summary>
		/// Get cache information for a specific data list (implements IOfflineDataCache)
		/// </summary>
		public async Task<CacheInfo> GetCacheInfo<T>() where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();
			
			return await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				// Staleness here is measured from the oldest DateCreated, not from the newest
				// DateUpdated that IsExpired uses, so the two methods can disagree. The size is
				// the summed SQLite LENGTH of the JSON text.
				command.CommandText = @"
                    SELECT 
                        COUNT(*) as RecordCount,
                        MIN(DateCreated) as CachedAt,
                        MAX(LastAccessedAt) as LastAccessedAt,
                        SUM(LENGTH(ItemData)) as EstimatedSizeBytes
                    FROM CachedItems 
                    WHERE DataListName = @dataListName";
				
				command.Parameters.AddWithValue("@dataListName", dataListName);
				
				using var reader = await command.ExecuteReaderAsync();
				
				if (await reader.ReadAsync())
				{
					var cacheInfo = new CacheInfo
					{
						DataListName = dataListName,
						RecordCount = reader.GetInt32(0)
					};

					if (!reader.IsDBNull(1))
					{
						cacheInfo.CachedAt = DateTime.Parse(reader.GetString(1));
					}

					if (!reader.IsDBNull(2))
					{
						cacheInfo.LastAccessedAt = DateTime.Parse(reader.GetString(2));
					}

					if (!reader.IsDBNull(3))
					{
						cacheInfo.EstimatedSizeBytes = reader.GetInt64(3);
					}
					
					// Check if expired
					cacheInfo.IsExpired = cacheInfo.CachedAt.HasValue && 
						(DateTime.UtcNow - cacheInfo.CachedAt.Value) > _defaultExpiry;
					
					return cacheInfo;
				}
				
				return new CacheInfo { DataListName = dataListName };
			});
		}

		/// <summary>
		/// Get cache information for all data lists
		/// </summary>
		public async Task<Dictionary<string, CacheInfo>> GetAllCacheInfo()
		{
			return await ExecuteWithRetry(async connection =>
			{
				var cacheInfoDict = new Dictionary<string, CacheInfo>();
				
				var command = connection.CreateCommand();
				// GROUP BY yields one row per list that has data, so an empty table returns an
				// empty dictionary.
				command.CommandText = @"
                    SELECT 
                        DataListName,
                        COUNT(*) as RecordCount,
                        MIN(DateCreated) as CachedAt,
                        MAX(LastAccessedAt) as LastAccessedAt,
                        SUM(LENGTH(ItemData)) as EstimatedSizeBytes
                    FROM CachedItems 
                    GROUP BY DataListName";
				
				using var reader = await command.ExecuteReaderAsync();
				
				while (await reader.ReadAsync())
				{
					var dataListName = reader.GetString(0);
					var cacheInfo = new CacheInfo
					{
						DataListName = dataListName,
						RecordCount = reader.GetInt32(1)
					};

					if (!reader.IsDBNull(2))
					{
						cacheInfo.CachedAt = DateTime.Parse(reader.GetString(2));
					}

					if (!reader.IsDBNull(3))
					{
						cacheInfo.LastAccessedAt = DateTime.Parse(reader.GetString(3));
					}

					if (!reader.IsDBNull(4))
					{
						cacheInfo.EstimatedSizeBytes = reader.GetInt64(4);
					}
					
					// Check if expired
					cacheInfo.IsExpired = cacheInfo.CachedAt.HasValue && 
						(DateTime.UtcNow - cacheInfo.CachedAt.Value) > _defaultExpiry;

					cacheInfoDict[dataListName] = cacheInfo;
				}
				
				return cacheInfoDict;
			});
		}

		public async Task MarkAsPII<T>(Guid id) where T : PersistableEntityMinimal
		{
			var dataListName = GetDataListName<T>();

			await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				command.CommandText = @"
                    UPDATE CachedItems 
                    SET HasPII = 1 
                    WHERE DataListName = @dataListName AND ID = @id";
				command.Parameters.AddWithValue("@dataListName", dataListName);
				command.Parameters.AddWithValue("@id", id.ToString());

				var rowsAffected = await command.ExecuteNonQueryAsync();
				if (rowsAffected > 0)
				{
					ErrorLogger.AddToSystemLog($"Marked record {id} as PII in {dataListName}");
				}
                return true;
			});
		}

		public async Task MarkMultipleAsPII(string dataListName, Guid[] ids)
		{
			if (ids == null || ids.Length == 0) return;

			await ExecuteWithRetry(async connection =>
			{
				using var transaction = connection.BeginTransaction();
				try
				{
					// Create parameterized IN clause
					var idParams = string.Join(",", ids.Select((id, index) => $"@id{index}"));
					
					var command = connection.CreateCommand();
					command.Transaction = transaction;
					command.CommandText = $"UPDATE CachedItems SET HasPII = 1 WHERE DataListName = @dataListName AND ID IN ({idParams})";
					command.Parameters.AddWithValue("@dataListName", dataListName);
					for (var index = 0; index < ids.Length; index++)
					{
						command.Parameters.AddWithValue($"@id{index}", ids[index].ToString());
					}

					var rowsAffected = await command.ExecuteNonQueryAsync();
					// The log is written before the commit, so it shows the count even if the
					// commit then fails and rolls back.
					ErrorLogger.AddToSystemLog($"Marked {rowsAffected} records as PII in {dataListName}");
					
					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
                return true;
			});
		}

		public async Task<int> PurgeUserData(string userIdentifier)
		{
			return await ExecuteWithRetry(async connection =>
			{
				var command = connection.CreateCommand();
				// Deletes every row flagged as PII, whatever user it came from. userIdentifier
				// only labels the log line and the audit entry.
				command.CommandText = "DELETE FROM CachedItems WHERE HasPII = 1";
				
				var deleted = await command.ExecuteNonQueryAsync();
				
				ErrorLogger.AddToSystemLog($"Purged {deleted} PII records for user {userIdentifier}");
				
				// Log this action for GDPR compliance
				await LogGDPRAction(connection, "PurgeUserData", userIdentifier, deleted);
				
				return deleted;
			});
		}

		public async Task<PIIStatistics> GetPIIStatistics()
		{
			return await ExecuteWithRetry(async connection =>
			{
				var stats = new PIIStatistics();
				
				// Get overall stats
				var command = connection.CreateCommand();
				// The CASE sum counts flagged rows per list, so a list with no PII reports 0
				// rather than being left out.
				command.CommandText = @"
                    SELECT 
                        DataListName,
                        COUNT(*) as TotalCount,
                        SUM(CASE WHEN HasPII = 1 THEN 1 ELSE 0 END) as PIICount
                    FROM CachedItems
                    GROUP BY DataListName";
				
				using var reader = await command.ExecuteReaderAsync();
				while (await reader.ReadAsync())
				{
					var tableStats = new TablePIIStatistics
					{
						TableName = reader.GetString(0),
						TotalRecords = reader.GetInt32(1),
						PIIRecords = reader.GetInt32(2)
					};
					
					stats.TableStatistics.Add(tableStats);
					stats.TotalPIIRecords += tableStats.PIIRecords;
				}
				
				return stats;
			});
		}

		private async Task LogGDPRAction(SqliteConnection connection, string action, string userIdentifier, int recordsAffected)
		{
			var command = connection.CreateCommand();
			// Creates the audit table on first use, so a database that has never run a purge has
			// no GDPRAuditLog table.
			command.CommandText = @"
                CREATE TABLE IF NOT EXISTS GDPRAuditLog (
                    ID INTEGER PRIMARY KEY AUTOINCREMENT,
                    Action TEXT NOT NULL,
                    UserIdentifier TEXT NOT NULL,
                    RecordsAffected INTEGER NOT NULL,
                    ExecutedAt TEXT NOT NULL
                )";
			await command.ExecuteNonQueryAsync();
			
			command = connection.CreateCommand();
			command.CommandText = @"
                INSERT INTO GDPRAuditLog (Action, UserIdentifier, RecordsAffected, ExecutedAt)
                VALUES (@action, @user, @records, @executed)";
			command.Parameters.AddWithValue("@action", action);
			command.Parameters.AddWithValue("@user", userIdentifier);
			command.Parameters.AddWithValue("@records", recordsAffected);
			// Whole seconds are stored here, unlike the millisecond stamps in CachedItems.
			command.Parameters.AddWithValue("@executed", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
			
			await command.ExecuteNonQueryAsync();
		}

		protected override void InitializeDatabase()
		{
            using var connection = CreateConnection();
            var command = connection.CreateCommand();
            // One command runs the table and index creation statements together. IF NOT EXISTS
            // makes a repeat run harmless on an existing database.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS CachedItems (
                    ID TEXT PRIMARY KEY,
                    ItemType TEXT NOT NULL,
                    ItemData TEXT NOT NULL,
                    DataListName TEXT NOT NULL,
                    DateCreated TEXT NOT NULL,
                    DateUpdated TEXT NOT NULL,
                    LastAccessedAt TEXT,
                    HasPII INTEGER NOT NULL DEFAULT 0
                );
                
                CREATE INDEX IF NOT EXISTS IX_CachedItems_ItemType ON CachedItems(ItemType);
                CREATE INDEX IF NOT EXISTS IX_CachedItems_DataListName ON CachedItems(DataListName);
                CREATE INDEX IF NOT EXISTS IX_CachedItems_DateCreated ON CachedItems(DateCreated);
                CREATE INDEX IF NOT EXISTS IX_CachedItems_HasPII ON CachedItems(HasPII);";
                
            command.ExecuteNonQuery();
		}

        private async Task UpdateLastAccessedTime(SqliteConnection connection, Guid id)
        {
            var command = connection.CreateCommand();
            command.CommandText = @"
                UPDATE CachedItems 
                SET LastAccessedAt = @lastAccessedAt 
                WHERE ID = @id";
            command.Parameters.AddWithValue("@lastAccessedAt", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            command.Parameters.AddWithValue("@id", id.ToString());
            await command.ExecuteNonQueryAsync();
        }
	}

	// Supporting classes for PII management
	public class PIIStatistics
	{
		/// <summary>
		/// Sum of PIIRecords over all entries in TableStatistics.
		/// </summary>
		public int TotalPIIRecords { get; set; }
		/// <summary>
		/// Starts empty, so a statistics object for an empty cache holds no entries.
		/// </summary>
		public List<TablePIIStatistics> TableStatistics { get; set; } = new();
	}

	/// <summary>
	/// Per-list counts built by GetPIIStatistics from one grouped row.
	/// </summary>
	public class TablePIIStatistics
	{
		public string TableName { get; set; } = string.Empty;
		public int TotalRecords { get; set; }
		public int PIIRecords { get; set; }
	}
}
