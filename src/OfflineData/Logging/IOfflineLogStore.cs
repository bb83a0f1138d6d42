/*
 * Local store for log entries at info, warning and error level. Entries can be read, counted, and
 * deleted when synced, when old, or all at once.
 */
using TELTATRO.Common.Logging;

namespace TELTATRO.MobileInfrastructure.OfflineData.Logging;

public interface IOfflineLogStore
{
    Task AddErrorLog(
        string message,
        LogMetaData logMetaData,
        Exception? exception = null,
        object? associatedObject = null);

    Task AddWarningLog(
        string message,
        LogMetaData logMetaData,
        object? associatedObject = null);

    Task AddInfoLog(string message, LogMetaData logMetaData);

    Task<IEnumerable<MobileLogEntry>> GetAll();

    Task DeleteSynced(IEnumerable<Guid> logIDs);

    Task<int> GetCount();

    Task Clear();

    Task<int> PurgeOld(TimeSpan olderThan);
}

/// <summary>
/// Levels start at 1, and unlike MobileAppLogLevel this enum has no Debug or Critical member.
/// </summary>
public enum LogLevel
{
    Info = 1,
    Warning = 2,
    Error = 3
}
