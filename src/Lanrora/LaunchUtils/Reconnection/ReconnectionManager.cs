/*
 * Restores a dropped session by fetching a fresh ICA file and launching it against the old session
 * ID. A launch path first stores a SessionReconnectContext for each session ID. Once Initialize
 * has registered the handlers with SessionManager, each reconnect request goes to a background
 * task. That task marks the session as in progress, looks up its context, fetches and prepares new
 * ICA content, launches it, and on success moves the context to the returned session ID. Failures
 * are reported through the native CCM notify call. Both maps are concurrent because requests run
 * on thread-pool tasks while launch code stores and reads contexts.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Lanrora.Logger;
using Lanrora.Model;
using Lanrora.LaunchUtils.Launcher;
using Lanrora.LaunchUtils.CCM;

namespace Lanrora.LaunchUtils.Reconnection
{
    /// <summary>
    /// Reconnect method types
    /// </summary>
    public enum ReconnectionMethod
    {
        /// <summary>
        /// ICA file re-fetch and launch
        /// </summary>
        ICA,
        
        /// <summary>
        /// SR logon with connectionLeaseId
        /// </summary>
        ConnectionLease
    }

    /// <summary>
    /// Session Reconnection Manager
    /// Supports session reconnection using the ICA re-fetch method
    /// </summary>
    public class ReconnectionManager
    {
        /// <summary>
        /// Created lazily by the Instance getter. Together with the private constructor, this keeps
        /// one manager per process, so every caller shares the same context and in-progress maps.
        /// </summary>
        private static ReconnectionManager _instance;
        /// <summary>
        /// Guards only the creation of the singleton. Reconnect processing and the dictionaries do
        /// not use it.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Set by Initialize only after both handlers are registered, and cleared by Shutdown.
        /// HandleReconnectRequest reads it to drop requests outside that window.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// Singleton instance property
        /// </summary>
        public static ReconnectionManager Instance
        {
            // Double-checked creation. The outer test skips the lock once the instance exists. The
            // inner test stops two threads that both saw null from each creating a manager.
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new ReconnectionManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// In-progress markers keyed by session ID, holding the UTC time the attempt began. An
        /// entry exists only while ProcessReconnectRequest is handling that ID, which is how
        /// duplicate requests are rejected.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> _activeReconnections = new ConcurrentDictionary<int, DateTime>();
        /// <summary>
        /// Reconnect contexts keyed by session ID. They are filled by StoreSessionContext before a
        /// reconnect is needed, and re-keyed by UpdateSessionContext after a reconnect succeeds.
        /// </summary>
        public readonly ConcurrentDictionary<int, SessionReconnectContext> _sessionContexts = new ConcurrentDictionary<int, SessionReconnectContext>();

        /// <summary>
        /// ICA Launcher object injection (direct creation)
        /// </summary>
        private IICALauncher _icaLauncher = LauncherFactory.GetICALauncher(ICALauncherType.Auto);

        /// <summary>
        /// Private constructor
        /// </summary>
        private ReconnectionManager()
        {
        }

        /// <summary>
        /// Initialize Reconnection Manager
        /// </summary>
        public void Initialize()
        {
            // A repeated call returns early, so the handlers are never registered twice and a
            // request would not be processed twice.
            if (_isInitialized)
            {
                Tracer.Launch.Trace($"ReconnectionManager already initialized");
                return;
            }

            try
            {
                // Register event handlers
                SessionManager.Instance.RegisterOnSessionReconnectRequested(HandleReconnectRequest);
                SessionManager.Instance.RegisterOnFinalSessionTerminate(HandleSessionTerminate);

                // Set only after both registrations return. If either throws, the flag stays false
                // and the exception is rethrown below.
                _isInitialized = true;
                Tracer.Launch.Trace($"ReconnectionManager initialized successfully");
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Failed to initialize ReconnectionManager: {ex.Message}");
                // Rethrows after logging, so the caller learns that reconnect handling is not
                // active.
                throw;
            }
        }

        /// <summary>
        /// Deinitialize Reconnection Manager
        /// </summary>
        public void Shutdown()
        {
            // Calling Shutdown without Initialize, or calling it twice, does nothing.
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                // Unregister event handlers
                SessionManager.Instance.UnRegisterOnSessionReconnectRequested(HandleReconnectRequest);
                SessionManager.Instance.UnRegisterOnSessionFinalTerminateEvent(HandleSessionTerminate);

                // Clear active reconnections
                _activeReconnections.Clear();

                // Stored session contexts are kept. Only the in-progress markers are cleared.
                _isInitialized = false;
                Tracer.Launch.Trace($"ReconnectionManager shutdown successfully");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so Shutdown never throws to its caller.
                Tracer.Launch.Error($"Error during ReconnectionManager shutdown: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle reconnect requests
        /// </summary>
        private void HandleReconnectRequest(object sender, SessionReconnectEventArgs e)
        {
            // A request arriving while the flag is false is dropped after a log entry, and no
            // failure notification is sent for it.
            if (!_isInitialized)
            {
                Tracer.Launch.Error($"ReconnectionManager not initialized, cannot handle reconnect request");
                // The event is not awaited. The work below runs on a thread-pool task, so the
                // raising thread is not blocked by the ICA download and launch.
                return;
            }

            // Handle in background thread
            Task.Run(() => ProcessReconnectRequest(e.SessionId));
        }

        /// <summary>
        /// Handle session terminate events
        /// </summary>
        private void HandleSessionTerminate(object sender, int sessionId)
        {
            // Only logs the event. The stored context and any in-progress marker for this ID are
            // left unchanged.
            try
            {
                Tracer.Launch.Trace($"Received session terminate event: {sessionId}");
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Error during handling session terminate event for session {sessionId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Process reconnect request (using ICA re-fetch method)
        /// </summary>
        private void ProcessReconnectRequest(int sessionId)
        {
            // Every exit path, including early returns and exceptions, reaches the finally block,
            // which clears the in-progress marker only when this request set it.
            bool registered = false;
            // Runs on a background task with no awaiting caller. The catch below is therefore the
            // last place an exception can be logged and reported.
            try
            {
                Tracer.Launch.Trace($"Processing reconnect request for session: {sessionId}");

                // Check for duplicate reconnections and register reconnection in progress
                registered = _activeReconnections.TryAdd(sessionId, DateTime.UtcNow);
                // TryAdd is atomic. When two requests for the same ID overlap, only the first
                // proceeds. The second returns with registered false, so its finally block leaves
                // the first request's marker in place.
                if (!registered)
                {
                    Tracer.Launch.Trace($"Reconnection already in progress for session: {sessionId}");
                    return;
                }

                // Get session context
                var sessionContext = GetSessionContext(sessionId);
                // GetSessionContext returns null when the launch path never stored a context for
                // this ID, or when it was removed.
                if (sessionContext == null)
                {
                    string message = $"No session context found for session: {sessionId}";
                    Tracer.Launch.Error(message);
                    NotifyReconnectFailed(sessionId, message);
                    return;
                }

                // Determine launch method (single implementation - always ICA)
                var launchMethod = DetermineLaunchMethod(sessionContext);
                Tracer.Launch.Trace($"Selected reconnection method: {launchMethod} for session: {sessionId}");

                // ICA method only
                int newSessionId = sessionId;
                // newSessionId is overwritten by the out parameter of ReconnectViaICA. Success
                // below needs both a true result and a non-zero ID.
                bool reconnectSuccess = false;

                // DetermineLaunchMethod returns ICA on each of its paths. The else branch covers
                // any other enum value.
                if (launchMethod == ReconnectionMethod.ICA)
                {
                    // For example, a context stored under session 5 might come back as session 9.
                    // Both values then go to UpdateSessionContext.
                    reconnectSuccess = ReconnectViaICA(sessionContext, out newSessionId);
                }
                else
                {
                    // This branch reports failure itself, because no launch method was attempted.
                    string message = $"Unsupported reconnection method: {launchMethod}";
                    Tracer.Launch.Error(message);
                    NotifyReconnectFailed(sessionId, message);
                    return;
                }

                // Handle reconnection result
                if (reconnectSuccess && newSessionId != 0)
                {
                    // Only on success is the stored context re-keyed. A failed attempt leaves the
                    // context under the original ID, so a later request can try again.
                    Tracer.Launch.Trace($"Reconnection successful. Original session: {sessionId}, New session: {newSessionId}");

                    // Update session context
                    UpdateSessionContext(sessionId, newSessionId, sessionContext);
                }
                else
                {
                    // ReconnectViaICA has already notified the reason on each of its failure paths.
                    string message = $"Reconnection failed for session: {sessionId} using method: {launchMethod}";
                    // Only logged here, so the CCM layer is not sent a second notification for the
                    // same failure.
                    Tracer.Launch.Error(message);
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from the lookup, the selection and UpdateSessionContext. A
                // failure notice is still sent, and the finally block still runs.
                Tracer.Launch.Error($"Exception during reconnect processing for session {sessionId}: {ex.Message}");
                NotifyReconnectFailed(sessionId, $"Exception: {ex.Message}");
            }
            finally
            {
                // Remove reconnect processing state
                if (registered)
                {
                    // Removing the marker lets the next request for this ID proceed. The
                    // registered check keeps a rejected duplicate from clearing the marker of the
                    // request still running.
                    _activeReconnections.TryRemove(sessionId, out _);
                }
            }
        }

        /// <summary>
        /// Determine reconnection method (single implementation - always ICA)
        /// </summary>
        private ReconnectionMethod DetermineLaunchMethod(SessionReconnectContext context)
        {
            // Every path, including the catch, returns ICA. The ICA content only changes which
            // trace message is written.
            try
            {
                // Prefer ICA content for re-fetch and launch
                // If no ICA is available, return ICA anyway so the launch path reports the missing ICA failure
                if (!string.IsNullOrEmpty(context.OriginalIcaContents))
                {
                    Tracer.Launch.Trace($"ICA content available, selecting ICA method");
                    return ReconnectionMethod.ICA;
                }

                // Default to ICA (implementation is ICA-only by design)
                Tracer.Launch.Trace($"No suitable context found, defaulting to ICA method");
                return ReconnectionMethod.ICA;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Error determining launch method: {ex.Message}");
                return ReconnectionMethod.ICA;
            }
        }

        /// <summary>
        /// Perform reconnection using ICA file re-fetch method
        /// </summary>
        private bool ReconnectViaICA(SessionReconnectContext context, out int newSessionId)
        {
            // Preset so that every early false return reports the original ID. After the launch,
            // it holds whatever LaunchWithSessionId returned.
            newSessionId = context.SessionId;

            try
            {
                Tracer.Launch.Trace($"Attempting ICA reconnection for session: {context.SessionId}");

                // Check resource / provider ICA capability
                if (context.Resource == null)
                {
                    // Without a resource there is no provider and no launch URL, so nothing can be
                    // fetched.
                    string message = $"No resource available for ICA reconnection for session: {context.SessionId}";
                    Tracer.Launch.Error(message);
                    NotifyReconnectFailed(context.SessionId, message);
                    return false;
                }

                // The as cast yields null when the provider does not implement IICAProvider. That
                // case is handled next, instead of throwing later.
                IICAProvider icaProvider = context.Resource.Provider as IICAProvider;
                if (icaProvider == null)
                {
                    string message = $"Provider does not support ICA for session: {context.SessionId}";
                    Tracer.Launch.Error(message);
                    NotifyReconnectFailed(context.SessionId, message);
                    return false;
                }

                // Create transaction for ICA fetch
                string transactionId = Guid.NewGuid().ToString();
                // Each attempt gets a new GUID rather than the stored TransactionId. The same GUID
                // is passed to LaunchWithSessionId, tying this fetch to this launch.
                var icaFetchContext = new global::LaunchUtils.IcaFetchContext
                {
                    // The fetch is configured as a plain foreground request: empty JSON parameter,
                    // not a pre-launch, launch ID 0, no launch box, and a cancel check that always
                    // answers false.
                    StrJasonLaunchParam = string.Empty,
                    LaunchUrl = context.Resource.IcaLaunchUrl.ToString(),
                    IsRequestForPreLaunch = false,
                    TransactionId = transactionId,
                    LaunchId = 0,
                    UpdateLaunchBox = null,
                    IsLaunchCancelled = () => false
                };

                // Empty defaults, replaced by the three results of GetICAFileRetryLoop.
                string icaContents = string.Empty;
                string icaFilePath = string.Empty;
                string originalIcaContent = string.Empty;

                // Get ICA content using retry loop logic
                try
                {
                    // Returns the ICA content and, through out parameters, the written file path
                    // and the original ICA content. All three feed the prepare and launch steps
                    // below.
                    icaContents = _icaLauncher.GetICAFileRetryLoop(icaProvider, icaFetchContext, out icaFilePath, out originalIcaContent);

                    // A null or empty result counts as a failed download, even when no exception
                    // was thrown.
                    if (string.IsNullOrEmpty(icaContents))
                    {
                        string message = $"Failed to retrieve ICA content for reconnection, session: {context.SessionId}";
                        Tracer.Launch.Error(message);
                        NotifyReconnectFailed(context.SessionId, message);
                        return false;
                    }

                    Tracer.Launch.Trace($"Successfully retrieved ICA content for reconnection, session: {context.SessionId}");
                }
                catch (CommsError commsError)
                {
                    // Must stay ahead of the general catch, which would otherwise take CommsError.
                    // Both catches also write a fatal user-activity log entry naming the session.
                    string message = $"Communication error during ICA file retrieval for reconnection: {commsError.Message}";
                    Tracer.Launch.Error(message);
                    Tracer.Launch.AOLogUserActivityFatal($"SR/ACR ICA file download failed for session {context.SessionId}. CommsError - {commsError.Message}");
                    NotifyReconnectFailed(context.SessionId, message);
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other fetch exception ends the attempt here, with the same notification
                    // and log entries as a communication error.
                    string message = $"Exception during ICA file retrieval for reconnection: {ex.Message}";
                    Tracer.Launch.Error(message);
                    Tracer.Launch.AOLogUserActivityFatal($"SR/ACR ICA file download failed for session {context.SessionId}. Exception - {ex.Message}");
                    NotifyReconnectFailed(context.SessionId, message);
                    return false;
                }

                // Prepare ICA (equivalent to main launch path)
                var launchParam = new LauncherContext
                {
                    Content = icaContents,
                    StoreURL = context.Resource.Provider.ConfigURL,
                    StoreSR = context.Resource.Provider.ServiceRecordId,
                    Username = context.Resource.Provider.UserName,
                    IsCloudStore = context.Resource.Provider.IsCloudAccount().ToString(),
                    LaunchCancelUrl = "",
                    OriginalIcaContent = originalIcaContent,
                    IsBackgroundSilentLaunch = false,
                    FileLocation = "",
                    IsCallFromStorebrowse = false
                };

                // Prepare ICA
                _icaLauncher.PrepareICA(launchParam);

                // Execute launch with specific session ID for reconnection
                newSessionId = _icaLauncher.LaunchWithSessionId(icaFilePath, transactionId, context.Resource, context.SessionId);

                // Zero means the launch gave no session. A non-zero ID may differ from the
                // original and becomes the key for the updated context.
                if (newSessionId != 0)
                {                    
                    Tracer.Launch.Trace($"ICA reconnection successful. Original session: {context.SessionId}, New session ID: {newSessionId}");
                    return true;
                }
                else
                {
                    // The caller sees false with newSessionId set to 0.
                    string message = $"ICA reconnection failed - invalid session ID returned";
                    Tracer.Launch.Error(message);
                    NotifyReconnectFailed(context.SessionId, message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions outside the fetch block, such as from the provider property
                // reads, PrepareICA or the launch. Each is turned into a notification and a false
                // result.
                string message = $"Exception during ICA reconnection for session {context.SessionId}: {ex.Message}";
                Tracer.Launch.Error(message);
                NotifyReconnectFailed(context.SessionId, message);
                return false;
            }
        }

        /// <summary>
        /// Update session context after successful reconnect
        /// </summary>
        private void UpdateSessionContext(int originalSessionId, int newSessionId, SessionReconnectContext originalContext)
        {
            // Called only after a successful reconnect, with the context that was just used for
            // the launch.
            try
            {
                // Remove original context
                RemoveSessionContext(originalSessionId);

                // Copy original context and change session ID
                var updatedContext = new SessionReconnectContext
                {
                    SessionId = newSessionId,
                    TransactionId = originalContext.TransactionId,
                    OriginalIcaContents = originalContext.OriginalIcaContents,
                    Url = originalContext.Url,
                    Resource = originalContext.Resource,
                    IcaFilePath = originalContext.IcaFilePath,
                    CmdLine = originalContext.CmdLine,
                    SessionStartTime = DateTime.UtcNow // Restart session time for new session ID
                };

                // Copy CLArguments
                foreach (var kvp in originalContext.CLArguments)
                {
                    // Entries are copied into the new context's own dictionary, so later edits to
                    // the original dictionary do not reach the stored copy.
                    updatedContext.CLArguments[kvp.Key] = kvp.Value;
                }

                // Store with new session ID - direct storage
                StoreSessionContextWithId(newSessionId, updatedContext);

                // Between the removal above and this store, neither ID has a context.
                // GetSessionContext called in that gap returns null.
                Tracer.Launch.Trace($"Updated session context from {originalSessionId} to {newSessionId}");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a successful reconnect is still reported
                // as successful by the caller.
                Tracer.Launch.Error($"Error updating session context: {ex.Message}");
            }
        }

        /// <summary>
        /// Notify reconnect failure
        /// </summary>
        private void NotifyReconnectFailed(int sessionId, string reason)
        {
            // Called from catch blocks and failure branches. Swallowing its own exceptions keeps a
            // failed notification from escaping the background task.
            try
            {
                // Notify failure using CCM API
                int result = UnsafeNativeMethods.CCMInSessionReconnectNotifyError(sessionId, reason);

                // A result of 0 is logged as delivered. Any other value is logged along with the
                // reason text.
                if (result == 0)
                {
                    Tracer.Launch.Trace($"Successfully notified reconnect failure for session: {sessionId}, Reason: {reason}");
                }
                else
                {
                    // There is no retry. The result code is only written to the log.
                    Tracer.Launch.Error($"Failed to notify reconnect failure. CCM Result: {result}, Session: {sessionId}, Reason: {reason}");
                }
            }
            catch (Exception ex)
            {
                // The reason is lost apart from this log line. The reconnect outcome is not
                // changed.
                Tracer.Launch.Error($"Exception notifying reconnect failure for session {sessionId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if reconnection is in progress for specific session
        /// </summary>
        public bool IsReconnectionInProgress(int sessionId)
        {
            // True only between the TryAdd and the finally block of ProcessReconnectRequest, or
            // until Shutdown clears all markers.
            return _activeReconnections.ContainsKey(sessionId);
        }

        /// <summary>
        /// Get active reconnection count
        /// </summary>
        public int ActiveReconnectionCount => _activeReconnections.Count;

        /// <summary>
        /// Store session context (pre-store by Launch method)
        /// </summary>
        public void StoreSessionContext(
            int sessionId,
            string url,
            string transactionId,
            IResource resource,
            string originalIcaContents_,
            string icaFilePath_,
            System.Collections.Generic.Dictionary<string, string> clArguments_,
            string cmdLine_)
        {
            // Builds a fresh context from the launch-time values. Its SessionStartTime comes from
            // the constructor as the current UTC time.
            try
            {
                // The constructor supplies an empty CLArguments dictionary, so a null clArguments_
                // still leaves a usable, empty map.
                var context = new SessionReconnectContext
                {
                    SessionId = sessionId,
                    TransactionId = transactionId,
                    OriginalIcaContents = originalIcaContents_,
                    Url = url,
                    Resource = resource,
                    IcaFilePath = icaFilePath_,
                    CmdLine = cmdLine_
                };

                // Copy CLArguments
                if (clArguments_ != null)
                {
                    // Entries are copied rather than the dictionary being kept, so later edits by
                    // the caller do not change the stored context.
                    foreach (var kvp in clArguments_)
                    {
                        context.CLArguments[kvp.Key] = kvp.Value;
                    }
                }

                // Storing twice for the same session ID replaces the earlier context, so the
                // latest launch wins.
                _sessionContexts.AddOrUpdate(sessionId, context, (key, oldValue) => context);
                Tracer.Launch.Trace($"Session context stored for SessionId: {sessionId}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. The caller is not told, and a later reconnect
                // for this ID finds no context.
                Tracer.Launch.Error($"Failed to store session context for SessionId: {sessionId}, Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Get session context
        /// </summary>
        public SessionReconnectContext GetSessionContext(int sessionId)
        {
            // TryGetValue leaves context at null when the ID is absent, which is what callers test
            // for.
            _sessionContexts.TryGetValue(sessionId, out SessionReconnectContext context);
            return context;
        }

        /// <summary>
        /// Remove session context
        /// </summary>
        public void RemoveSessionContext(int sessionId)
        {
            // Removing an absent ID is a no-op, and nothing is logged.
            if (_sessionContexts.TryRemove(sessionId, out _))
            {
                Tracer.Launch.Trace($"Session context removed for SessionId: {sessionId}");
            }
        }

        /// <summary>
        /// Check session context existence
        /// </summary>
        public bool HasSessionContext(int sessionId)
        {
            // Reflects the moment of the call. A concurrent reconnect may remove or re-key the
            // entry right after.
            return _sessionContexts.ContainsKey(sessionId);
        }

        /// <summary>
        /// Get all session contexts (for debugging/monitoring)
        /// </summary>
        public System.Collections.Generic.IEnumerable<SessionReconnectContext> GetAllSessionContexts()
        {
            // Returns the dictionary's values directly, without a lock. Concurrent stores and
            // removals can change what is seen.
            return _sessionContexts.Values;
        }

        /// <summary>
        /// Store session context with explicit session ID (used during reconnection)
        /// </summary>
        public void StoreSessionContextWithId(int sessionId, SessionReconnectContext context)
        {
            // Unlike StoreSessionContext, this stores the given object itself, not a copy.
            try
            {
                // Overwrites the passed object's SessionId so that it matches the dictionary key
                // it is stored under.
                context.SessionId = sessionId;
                // Any context already stored under this ID is replaced.
                _sessionContexts.AddOrUpdate(sessionId, context, (key, oldValue) => context);
                Tracer.Launch.Trace($"Session context stored with explicit ID: {sessionId}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so UpdateSessionContext still logs the update
                // as done.
                Tracer.Launch.Error($"Failed to store session context with ID: {sessionId}, Error: {ex.Message}");
            }
        }
    }
}
