using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.MobileInfrastructure.Connectivity;
using TELTATRO.MobileInfrastructure.OfflineData;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;

using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Networking;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TELTATRO.MobileInfrastructure.CommandProcessing
{
    public class CommandProcessingResult
    {
        public bool WasSuccessful { get; set; } = false;
        public string LastMessage { get; set; }
        public string SentToTargetURL { get; set; }

        /// <summary>
        /// genericHttpWorkItem must not be null; its Endpoint prefixes the message, e.g. "orders:
        /// timeout".
        /// </summary>
        public static CommandProcessingResult CreateErrorResult(string errorMessage, GenericHttpWorkItem genericHttpWorkItem, string sentToTargetURL = null)
        {
            return new CommandProcessingResult()
            {
                SentToTargetURL = sentToTargetURL,
                WasSuccessful = false,
                LastMessage = genericHttpWorkItem.Endpoint + ": " + errorMessage
            };
        }
        public static CommandProcessingResult CreateSuccessResult(string sentToTargetURL = null)
        {
            return new CommandProcessingResult()
            {
                SentToTargetURL = sentToTargetURL,
                WasSuccessful = true
            };
        }
    }

    /// <summary>
    /// Unified command processor for both internal API calls and external webhook calls
    /// </summary>
    public class UnifiedCommandProcessor : IHostedService, IDisposable, ICommandQueueProcessor
    {
        /// <summary>
        /// The time span to wait until resending a failed item
        /// </summary>
        private const int MinutesToDelayUntilNextSendAttempt = 2;

        private readonly IRuntimeHttpClientFactory _runtimeHttpClientFactory;
        private readonly IErrorLogger _errorLogger;
        private readonly IConnectivity _connectivity;
        private readonly IEnumerable<IServiceCommandProcessor> _serviceProcessors;
        private readonly IOfflineCommandQueue _offlineCommandQueue;
        private readonly string _processorID;

        private Timer _timer;

        private static readonly TimeSpan MaxProcessingTime = TimeSpan.FromMinutes(5);
        private bool _isProcessing;
        private readonly SemaphoreSlim _processingLock = new(1, 1);

        public UnifiedCommandProcessor(
            IRuntimeHttpClientFactory runtimeHttpClientFactory,
            IErrorLogger errorLogger,
            IConnectivity connectivity,
            IEnumerable<IServiceCommandProcessor> serviceProcessors,
            IOfflineCommandQueue offlineCommandQueue)
        {
            _runtimeHttpClientFactory = runtimeHttpClientFactory;
            _errorLogger = errorLogger;
            _connectivity = connectivity;
            _serviceProcessors = serviceProcessors;
            _offlineCommandQueue = offlineCommandQueue;

            // Unique per instance so a work item claimed by one processor is not taken by another.
            _processorID = $"Processor-{Guid.NewGuid()}";
        }

        #region Hosted Service

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Runs immediately, then every 30 seconds; overlapping ticks are dropped by the lock
            // in ProcessCommands.
            _timer = new Timer(ProcessCommands, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _processingLock.Dispose();
        }

        #endregion

        /// <summary>
        /// Process the command queue on demand
        /// </summary>
        /// <remarks>
        /// This can be very useful right after submission when data is expected to be synced
        /// it is most LIKELY the best experience for the user if the data just syncs right away...
        /// However... the background worker also exists in the event of connectivity issues, so this will just be on top of that
        /// </remarks>
        public async Task<IList<CommandProcessingResult>> ProcessCommandsOnDemand(CancellationToken cancellationToken = default, bool forceSendForAnytime = false)
        {
            // Zero timeout: if a timer or another on-demand run holds the lock, this returns null
            // at once instead of waiting.
            if (await _processingLock.WaitAsync(0, cancellationToken))
            {
                try
                {
                    _isProcessing = true;
                    return await ProcessCommandsInternal(cancellationToken, forceSendForAnytime);
                }
                finally
                {
                    _isProcessing = false;
                    _processingLock.Release();
                }
            }
            else
            {
                return null;
            }
        }

        private void ProcessCommands(object state)
        {
            // Timer callbacks can overlap when a run lasts longer than 30 seconds; a busy lock
            // skips the tick.
            if (!_processingLock.Wait(0))
                return; // Another instance is already running, skip this cycle

            try
            {
                _isProcessing = true;
                // Blocks the timer thread until the run ends so the lock is held for the whole
                // run.
                var results = ProcessCommandsInternal().GetAwaiter().GetResult();
                if (results != null && results.Count > 0)
                    _errorLogger.AddToSystemLog($"Processed {results.Count} commands");
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex);
            }
            finally
            {
                _isProcessing = false;
                _processingLock.Release();
            }
        }

        private async Task<IList<CommandProcessingResult>> ProcessCommandsInternal(CancellationToken cancellationToken = default, bool forceSendForAnytime = false)
        {
            // Returns null, not an empty list, when offline, so callers see the same result as a
            // skipped run.
            if (_connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return null; // Skip if no internet connection
            }

            var results = new List<CommandProcessingResult>();

            try
            {
                // Process pending commands
                IEnumerable<GenericHttpWorkItem> pendingCommands;
                // forceSendForAnytime sends every queued item, ignoring retry times and the batch
                // limit of 10.
                if (forceSendForAnytime)
                    pendingCommands = await _offlineCommandQueue.GetAll();
                else
                    pendingCommands = await _offlineCommandQueue.GetCommandsThatAreReadyForProcessing(10);

                foreach (var workItem in pendingCommands)
                {
                    // Cancellation stops before the next item; items already sent keep their
                    // results.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // A forced send makes an item waiting for its retry due now, so it can be claimed.
                    if (forceSendForAnytime)
                        workItem.DoNotSendBeforeDateTime = DateTime.UtcNow;

                    var result = await ProcessGenericHttpWorkItem(workItem, cancellationToken);
                    results.Add(result);
                }
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex);
            }

            return results;
        }

        private async Task<CommandProcessingResult> ProcessGenericHttpWorkItem(GenericHttpWorkItem workItem, CancellationToken ct)
        {
            var tenantCode = workItem.TenantCode;

            // Claim this work item
            // This is done to prevent multiple workers from processing the same work item
            if (!workItem.TryClaimForProcessing(_processorID))
                return CommandProcessingResult.CreateErrorResult("Cannot claim for processing", workItem);

            string targetRequestURL = null;
                
            try
            {
                var client = _runtimeHttpClientFactory.GetClient(workItem.HttpClientName);
                targetRequestURL = client.BaseAddress?.AbsoluteUri;

                // Built for every method but only sent for POST and PUT; DELETE carries no body.
                using var content = new StringContent(workItem.BodyJson, Encoding.UTF8, "application/json");
                HttpResponseMessage response;

                switch (workItem.Method?.ToUpperInvariant())
                {
                    case "POST":
                        response = await client.PostAsync(workItem.Endpoint, content, ct);
                        break;
                    case "PUT":
                        response = await client.PutAsync(workItem.Endpoint, content, ct);
                        break;
                    case "DELETE":
                        response = await client.DeleteAsync(workItem.Endpoint, ct);
                        break;
                    default:
                        // Unknown methods are thrown into the catch below, so they are rescheduled
                        // like any failed send.
                        throw new NotSupportedException($"HTTP method '{workItem.Method}' not supported.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync(ct);
                    // Non-success statuses are turned into exceptions so they share the retry path
                    // below.
                    throw new Exception($"{workItem.Method} {workItem.Endpoint} failed: {(int)response.StatusCode} {response?.ReasonPhrase} :: {responseBody}");
                }

                // The item leaves the queue only after a success status.
                await _offlineCommandQueue.Delete(workItem.ID);

                await Task.WhenAny(Task.Delay(500, ct)); // small pause between webhook calls; cancelling it does not throw
                return CommandProcessingResult.CreateSuccessResult(targetRequestURL);
            }
            catch (Exception ex)
            {
                workItem.MarkAsFailed(ex.Message, MinutesToDelayUntilNextSendAttempt);

                // Retry time is UTC, as the queue stores it, two minutes ahead, e.g. a failure at 10:00 becomes
                // ready at 10:02.
                await _offlineCommandQueue.UpdateForRetry(workItem.ID, DateTime.UtcNow.AddMinutes(MinutesToDelayUntilNextSendAttempt), ex.GetBestRelevantMessage());

                // A cancelled pause ends early without throwing, so the error is still logged and returned.
                await Task.WhenAny(Task.Delay(500, ct)); // optional pause
                _errorLogger.AddToErrorLog(ex, LogMetaData.Create(tenantCode, workItem.ID));
                return CommandProcessingResult.CreateErrorResult(ex.Message, workItem, targetRequestURL);
            }
        }
    }
}
