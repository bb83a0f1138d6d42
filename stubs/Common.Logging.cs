// Stand-in for TELTATRO.Common.Logging and its LogEntryTypes (the maker's library, served by no
// registry): the logger contracts that MauiErrorLogger implements, the log metadata, and the
// request shapes that LogSyncHostedService posts.
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging.LogEntryTypes;

namespace TELTATRO.Common.Logging
{
    public class LogMetaData
    {
        public static LogMetaData None => new();

        public string TenantCode { get; init; }
        public string CorrelationID { get; init; }
        public IEnumerable<string> Tags { get; init; }

        public static LogMetaData Create(string tenantCode = null, string correlationID = null, IEnumerable<string> tagList = null)
            => new() { TenantCode = tenantCode, CorrelationID = correlationID, Tags = tagList?.ToList() };

        public static LogMetaData Create(string tenantCode, Guid correlationID)
            => Create(tenantCode, correlationID.ToString());
    }

    public class UserActivityEvent
    {
    }

    public interface IEventLogger
    {
        void AddToSystemLog(ObjectEventLog objectEventLog);
        void AddToSystemLog(TraceEventLog traceEventLog);
    }

    public interface IErrorLogger
    {
        void AddToSystemLog(string traceMessage, IEnumerable<string> tags = null);
        void AddToSystemLog(string traceMessage, string correlationID, IEnumerable<string> tags = null);
        void AddToSystemLog(string traceMessage, string correlationID, string tenantCode, IEnumerable<string> tags = null);
        void AddToSystemLog(string traceMessage, LogMetaData logMetaData);

        void AddToErrorLog(string friendlyErrorDescription, string suggestedAction, string correlationID, string tenantCode = null, IEnumerable<string> tags = null);
        void AddToErrorLog(Exception ex, string friendlyErrorDescription, string suggestedAction, string correlationID, string tenantCode = null, IEnumerable<string> tags = null);
        void AddToErrorLog(Exception ex, string correlationID = null, string tenantCode = null, IEnumerable<string> tags = null);
        void AddToErrorLog(Exception ex, object associatedObject, string correlationID = null, string tenantCode = null, IEnumerable<string> tags = null);
        void AddToErrorLog(GeneralServiceException ex, string correlationID = null, string tenantCode = null, IEnumerable<string> tags = null);
        void AddToErrorLog(Exception ex, LogMetaData logMetaData);
        void AddToErrorLog(Exception ex, string extraDebuggingInfo, LogMetaData logMetaData);
        void AddToErrorLog(Exception ex, object associatedObject, LogMetaData logMetaData);
        void AddToErrorLog(Exception ex, object associatedObject, string extraDebuggingInfo, LogMetaData logMetaData);
        void AddToErrorLog(GeneralServiceException ex, LogMetaData logMetaData);
        void AddToErrorLog(GeneralServiceException ex, string extraDebuggingInfo, LogMetaData logMetaData);
        void AddToErrorLog(SimpleFriendlyException ex, LogMetaData logMetaData);
        void AddToErrorLog(SimpleFriendlyException ex, string extraDebuggingInfo, LogMetaData logMetaData);
        void AddToErrorLog(SimpleMessageServiceException ex, LogMetaData logMetaData);
        void AddToErrorLog(SimpleMessageServiceException ex, string extraDebuggingInfo, LogMetaData logMetaData);
        void AddToErrorLog(string simpleErrorMessage, LogMetaData logMetaData);
        void AddToErrorLog(string simpleErrorMessage, string stackTrace, LogMetaData logMetaData);
        void AddToErrorLog(string simpleErrorMessage, string stackTrace, object associatedObject, LogMetaData logMetaData);

        void AddWarningToErrorLog(string warningMessage, LogMetaData logMetaData);
        void AddWarningToErrorLog(string warningMessage, object associatedObject, LogMetaData logMetaData);
    }

    public static class ErrorLoggerExtensions
    {
        public static void AddWarningToErrorLog(this IErrorLogger errorLogger, string warningMessage)
            => errorLogger.AddWarningToErrorLog(warningMessage, LogMetaData.None);

        public static void AddWarningToErrorLog(this IErrorLogger errorLogger, string warningMessage, Exception exception)
            => errorLogger.AddWarningToErrorLog($"{warningMessage}: {exception.Message}", LogMetaData.None);
    }
}

namespace TELTATRO.Common.Logging.LogEntryTypes
{
    public class ObjectEventLog
    {
    }

    public class TraceEventLog
    {
    }
}

namespace TELTATRO.Common.Logging.LogEntryTypes.Mobile
{
    public class InfoLogRequest
    {
        public string Message { get; set; }
        public string DeviceCode { get; set; }
        public string CorrelationID { get; set; }
        public IEnumerable<string> Tags { get; set; }
    }

    public class WarningLogRequest : InfoLogRequest
    {
        public string AssociatedObjectJson { get; set; }
    }

    public class ExceptionLogRequest : WarningLogRequest
    {
        public string StackTrace { get; set; }
    }

    public class BatchLogRequest
    {
        public ExceptionLogRequest[] Exceptions { get; set; }
        public WarningLogRequest[] Warnings { get; set; }
        public InfoLogRequest[] Traces { get; set; }

        public bool HasAnyLogs => Exceptions?.Length > 0 || Warnings?.Length > 0 || Traces?.Length > 0;
    }
}
