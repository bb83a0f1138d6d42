/*
 * File names of the separate local databases for the cache, the command queue and the logs.
 */
namespace TELTATRO.MobileInfrastructure.OfflineData;

public static class StorageConstants
{
    public const string CacheDatabase = "offline_cache.db";
    public const string CommandDatabase = "command_queue.db";
    public const string LogDatabase = "app_logs.db";
}
