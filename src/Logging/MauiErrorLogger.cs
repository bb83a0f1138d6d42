/*
 * Accepts info, warning and error log calls and passes each one to the offline log store without
 * making the caller wait. Each overload builds a message and a LogMetaData and hands them to one
 * of three fire-and-forget helpers. Error messages take one of two forms: the friendly description
 * joined with the suggested action, or the exception message joined with extra info cut to 500
 * characters. Each helper queues its write with Task.Run, cuts the message to 2000 characters and
 * swallows any store failure. Because each entry is a separate task, entries may reach the store
 * in a different order from the calls. The constructor also hooks two process-wide exception
 * events and sends what they report through the same error path.
 */
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Logging.LogEntryTypes;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;

namespace TELTATRO.MobileInfrastructure.Logging;

/// <summary>
///     MAUI-specific error logger that handles global exception catching.
/// </summary>
public class MauiErrorLogger : IErrorLogger, IEventLogger, IDisposable
{
    private readonly IOfflineLogStore _offlineLogStore;
    private bool _disposed;
    /// <summary>
    /// The handler delegates are kept in fields because Dispose can only detach a lambda through
    /// the same delegate instance that was attached.
    /// </summary>
    private EventHandler<UnobservedTaskExceptionEventArgs> _unobservedTaskExceptionHandler;
    private UnhandledExceptionEventHandler _unhandledExceptionHandler;

    /// <summary>
    /// These limits apply after any 500-character cut of extra info. A truncated value gets 14 more
    /// characters of marker, so it can be longer than the limit.
    /// </summary>
    private const int MAX_MESSAGE_LENGTH = 2000;
    private const int MAX_STACKTRACE_LENGTH = 8000;

    #region Constructor

    public MauiErrorLogger(IOfflineLogStore offlineLogStore)
    {
        _offlineLogStore = offlineLogStore;
        // The handlers are attached to process-wide events until Dispose detaches them.
        SetupGlobalExceptionHandlers();
    }

    #endregion

    #region System Logging

    public void AddToSystemLog(ObjectEventLog objectEventLog)
    {
        // The event object's ToString output forms the message.
        var message = $"[ObjectEvent] {objectEventLog}";
        AddInfoLogFireAndForget(message, LogMetaData.None);
    }

    public void AddToSystemLog(TraceEventLog traceEventLog)
    {
        var message = $"[TraceEvent] {traceEventLog}";
        AddInfoLogFireAndForget(message, LogMetaData.None);
    }

    public void AddToSystemLog(string traceMessage, IEnumerable<string>? tags = null)
    {
        var logMetaData = LogMetaData.Create(tagList: tags);
        AddInfoLogFireAndForget(traceMessage, logMetaData);
    }

    public void AddToSystemLog(string traceMessage, string correlationID, IEnumerable<string>? tags = null)
    {
        var logMetaData = LogMetaData.Create(correlationID: correlationID, tagList: tags);
        AddInfoLogFireAndForget(traceMessage, logMetaData);
    }

    public void AddToSystemLog(string traceMessage, string correlationID, string tenantCode,
        IEnumerable<string>? tags = null)
    {
        var logMetaData = LogMetaData.Create(tenantCode, correlationID, tags);
        AddInfoLogFireAndForget(traceMessage, logMetaData);
    }

    public void AddToSystemLog(string traceMessage, LogMetaData logMetaData)
    {
        AddInfoLogFireAndForget(traceMessage, logMetaData);
    }

    #endregion

    #region Error Logging

    public void AddToErrorLog(string friendlyErrorDescription, string suggestedAction,
        string correlationID, string? tenantCode = null, IEnumerable<string>? tags = null)
    {
        // For example, "Save failed" and "Retry" give "Save failed | Suggested Action: Retry".
        var message = friendlyErrorDescription + " | Suggested Action: " + suggestedAction;
        var logMetaData = LogMetaData.Create(tenantCode, correlationID, tags);
        AddErrorLogFireAndForget(message, logMetaData, null, null);
    }

    public void AddToErrorLog(Exception ex, string friendlyErrorDescription, string suggestedAction,
        string correlationID, string? tenantCode = null, IEnumerable<string>? tags = null)
    {
        var message = friendlyErrorDescription + " | Suggested Action: " + suggestedAction;
        var logMetaData = LogMetaData.Create(tenantCode, correlationID, tags);
        AddErrorLogFireAndForget(message, logMetaData, ex, null);
    }

    public void AddToErrorLog(Exception ex, string? correlationID = null, string? tenantCode = null,
        IEnumerable<string>? tags = null)
    {
        var logMetaData = LogMetaData.Create(tenantCode, correlationID, tags);
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, null);
    }

    public void AddToErrorLog(Exception ex, object associatedObject, string? correlationID = null,
        string? tenantCode = null, IEnumerable<string>? tags = null)
    {
        var logMetaData = LogMetaData.Create(tenantCode, correlationID, tags);
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, associatedObject);
    }

    public void AddToErrorLog(GeneralServiceException ex, string? correlationID = null,
        string? tenantCode = null, IEnumerable<string>? tags = null)
    {
        var logMetaData = LogMetaData.Create(tenantCode, correlationID, tags);
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, null);
    }

    public void AddToErrorLog(Exception ex, LogMetaData logMetaData)
    {
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, null);
    }

    public void AddToErrorLog(Exception ex, string extraDebuggingInfo, LogMetaData logMetaData)
    {
        // The extra info is cut before it is joined. A 600-character info keeps its first 500
        // characters plus "...[TRUNCATED]", and the whole message is then cut again to 2000
        // characters in the helper.
        var message = ex.Message + " | Info: " + Truncate(extraDebuggingInfo, 500);
        AddErrorLogFireAndForget(message, logMetaData, ex, null);
    }

    public void AddToErrorLog(Exception ex, object associatedObject, LogMetaData logMetaData)
    {
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, associatedObject);
    }

    public void AddToErrorLog(Exception ex, object associatedObject, string extraDebuggingInfo,
        LogMetaData logMetaData)
    {
        var message = ex.Message + " | Info: " + Truncate(extraDebuggingInfo, 500);
        AddErrorLogFireAndForget(message, logMetaData, ex, associatedObject);
    }

    public void AddToErrorLog(GeneralServiceException ex, LogMetaData logMetaData)
    {
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, null);
    }

    public void AddToErrorLog(GeneralServiceException ex, string extraDebuggingInfo, LogMetaData logMetaData)
    {
        var message = ex.Message + " | Info: " + Truncate(extraDebuggingInfo, 500);
        AddErrorLogFireAndForget(message, logMetaData, ex, null);
    }

    public void AddToErrorLog(SimpleFriendlyException ex, LogMetaData logMetaData)
    {
        // This overload logs FriendlyMessage. The exception's Message is used only by the
        // overloads that take a different type.
        AddErrorLogFireAndForget(ex.FriendlyMessage, logMetaData, ex, null);
    }

    public void AddToErrorLog(SimpleFriendlyException ex, string extraDebuggingInfo, LogMetaData logMetaData)
    {
        var message = ex.FriendlyMessage + " | Info: " + Truncate(extraDebuggingInfo, 500);
        AddErrorLogFireAndForget(message, logMetaData, ex, null);
    }

    public void AddToErrorLog(SimpleMessageServiceException ex, LogMetaData logMetaData)
    {
        AddErrorLogFireAndForget(ex.Message, logMetaData, ex, null);
    }

    public void AddToErrorLog(SimpleMessageServiceException ex, string extraDebuggingInfo, LogMetaData logMetaData)
    {
        var message = ex.Message + " | Info: " + Truncate(extraDebuggingInfo, 500);
        AddErrorLogFireAndForget(message, logMetaData, ex, null);
    }

    public void AddToErrorLog(string simpleErrorMessage, LogMetaData logMetaData)
    {
        AddErrorLogFireAndForget(simpleErrorMessage, logMetaData, null, null);
    }

    public void AddToErrorLog(string simpleErrorMessage, string stackTrace, LogMetaData logMetaData)
    {
        // This exception is never thrown. It only carries the caller's message and stack-trace
        // text to the store.
        var ex = new Exception(simpleErrorMessage);
        SetStackTrace(ex, stackTrace);
        AddErrorLogFireAndForget(simpleErrorMessage, logMetaData, ex, null);
    }

    public void AddToErrorLog(string simpleErrorMessage, string stackTrace, object associatedObject,
        LogMetaData logMetaData)
    {
        var ex = new Exception(simpleErrorMessage);
        SetStackTrace(ex, stackTrace);
        AddErrorLogFireAndForget(simpleErrorMessage, logMetaData, ex, associatedObject);
    }

    #endregion

    #region Warning Logging

    public void AddWarningToErrorLog(string warningMessage, LogMetaData logMetaData)
    {
        AddWarningLogFireAndForget(warningMessage, logMetaData, null);
    }

    public void AddWarningToErrorLog(string warningMessage, object associatedObject, LogMetaData logMetaData)
    {
        AddWarningLogFireAndForget(warningMessage, logMetaData, associatedObject);
    }

    #endregion

    #region Private Helpers

    private void AddErrorLogFireAndForget(string message, LogMetaData logMetaData, Exception? exception,
        object? associatedObject)
    {
        // Fire and forget - don't block the caller
        _ = Task.Run(async () =>
        {
            try
            {
                await _offlineLogStore.AddErrorLog(Truncate(message, MAX_MESSAGE_LENGTH), logMetaData, exception,
                    associatedObject);
            }
            catch (Exception)
            {
                // Ignore - don't create infinite loop by logging logging failures
            }
        });
    }

    private void AddWarningLogFireAndForget(string message, LogMetaData logMetaData, object? associatedObject)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _offlineLogStore.AddWarningLog(Truncate(message, MAX_MESSAGE_LENGTH), logMetaData,
                    associatedObject);
            }
            catch (Exception)
            {
                // Ignore
            }
        });
    }

    private void AddInfoLogFireAndForget(string message, LogMetaData logMetaData)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _offlineLogStore.AddInfoLog(Truncate(message, MAX_MESSAGE_LENGTH), logMetaData);
            }
            catch (Exception)
            {
                // Ignore
            }
        });
    }

    private void SetupGlobalExceptionHandlers()
    {
        // Catch unhandled task exceptions
        TaskScheduler.UnobservedTaskException += _unobservedTaskExceptionHandler = (sender, args) =>
        {
            // The task exception is logged through the overload that takes extra debugging info,
            // so the message reads "<message> | Info: UnobservedTaskException".
            AddToErrorLog(args.Exception, "UnobservedTaskException", LogMetaData.None);
            // SetObserved marks the exception as handled, so the runtime no longer treats it as
            // unobserved.
            args.SetObserved();
        };

        // Catch unhandled domain exceptions (MAUI main thread exceptions)
        AppDomain.CurrentDomain.UnhandledException += _unhandledExceptionHandler = (sender, args) =>
        {
            // Exception objects that are not of type Exception are ignored and not logged.
            if (args.ExceptionObject is Exception ex) AddToErrorLog(ex, "UnhandledException", LogMetaData.None);
        };
    }

    /// <summary>
    /// A null or empty value is returned unchanged, null included, despite the string return type.
    /// For example, "abcdefgh" with a limit of 5 gives "abcde...[TRUNCATED]".
    /// </summary>
    private string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value!;

        if (value.Length > maxLength)
            return value[..maxLength] + "...[TRUNCATED]";

        return value;
    }

    private void SetStackTrace(Exception exception, string? stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace))
            return;

        try
        {
            var truncatedStackTrace = Truncate(stackTrace, MAX_STACKTRACE_LENGTH);

            // The text is written into Exception's private stack-trace field by reflection. If
            // that field does not exist on the running runtime, or setting it throws, the
            // exception is left without the supplied trace and no error reaches the caller.
            var stackTraceField = typeof(Exception).GetField("_stackTraceString",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (stackTraceField != null)
                stackTraceField.SetValue(exception, truncatedStackTrace);
        }
        catch
        {
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Detaches the process-wide handlers; it does not release the store.
    /// </summary>
    public void Dispose()
    {
        // Repeat calls return at once, so the handlers are detached a single time.
        if (_disposed)
            return;
        _disposed = true;
        TaskScheduler.UnobservedTaskException -= _unobservedTaskExceptionHandler;
        AppDomain.CurrentDomain.UnhandledException -= _unhandledExceptionHandler;
    }

    #endregion
}
