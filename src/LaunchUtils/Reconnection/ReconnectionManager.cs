/*
 * Reconnects SR/ACR sessions by fetching fresh ICA content for the session's resource and
 * relaunching it through an ICA launcher. Reconnect marks the session as in progress. If no stored
 * context exists, it resolves the resource through HybridLaunchReconnectionHelper. It then runs
 * ProcessReconnectRequest on the thread pool, which calls ReconnectViaICA and, on success, moves
 * the stored context to the new session id. Failures are reported back through CCM by
 * NotifyReconnectFailed. Launch code records contexts with StoreSessionContext in a concurrent
 * dictionary keyed by session id, which the whole process shares through Instance.
 */
using Lanrora;
using Lanrora.LaunchUtils;
using Lanrora.LaunchUtils.CCM;
using Lanrora.LaunchUtils.Launcher;
using Lanrora.Logger;
using Lanrora.Model;
using Lanrora.Model.WebToNativeMigration;
using Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LaunchUtils.Reconnection
{
    /// <summary>
    /// Manages hybrid app reconnection using multiple device launch strategies
    /// </summary>
    public class ReconnectionManager
    {
        /// <summary>
        /// Created lazily on first access to Instance and kept for the rest of the process.
        /// </summary>
        private static ReconnectionManager _instance;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static ReconnectionManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating a manager.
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

        // Track active reconnections to prevent concurrent requests for same session
        private readonly ConcurrentDictionary<int, DateTime> _activeReconnections;
        
        // Store session information for reconnection with additional app data storage
        private readonly ConcurrentDictionary<int, SessionReconnectContext> _sessionContexts;

        // Method to use for hybrid application launch
        private IICALauncher _icaLauncher;

        /// <summary>
        /// Private constructor for singleton pattern
        /// </summary>
        private ReconnectionManager()
        {
            // Maps session id to the time the reconnect began. An entry exists only while
            // Reconnect is running for that id.
            _activeReconnections = new ConcurrentDictionary<int, DateTime>();
            _sessionContexts = new ConcurrentDictionary<int, SessionReconnectContext>();
            // The launcher type is fixed here, from the configuration at first use of Instance;
            // later setting changes do not affect this manager.
            _icaLauncher = LauncherFactory.GetICALauncher();
        }

        /// <summary>
        /// Shutdown method to cleanup resources
        /// </summary>
        public void Shutdown()
        {
            try
            {
                // Only the in-progress markers are cleared; stored session contexts stay.
                _activeReconnections.Clear();
                Tracer.Launch.Trace("ReconnectionManager shutdown successfully");
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Error during ReconnectionManager shutdown: {ex.Message}");
            }
        }

        /// <summary>
        /// Reconnects a session by selecting the best available method
        /// </summary>
        public async Task Reconnect(AcrSrReconnectIpcMessage acrSrReconnectIpcMessage, IGlobalState globalState, IWebToNativeAccountMigrationController webToNativeAccountMigrationController, Action<IProvider> refreshProvider, Action<ResourceRefreshCompletionHandler> subscribeToRefresh, Action<ResourceRefreshCompletionHandler> unsubscribeFromRefresh)
        {
            Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} SR/ACR reconnect experience initiated. SessionId: {acrSrReconnectIpcMessage.SessionId}");
            
            // Check if reconnection is already in progress, and mark it in progress in the same step
            if (!_activeReconnections.TryAdd(acrSrReconnectIpcMessage.SessionId, DateTime.UtcNow))
            {
                // A duplicate request is ignored silently, and no failure is reported to CCM for
                // it.
                Tracer.Launch.Trace($"Reconnection already in progress for session: {acrSrReconnectIpcMessage.SessionId}");
                return;
            }

            // Stays null when a stored context exists, and ProcessReconnectRequest then looks that
            // context up itself.
            SessionReconnectContext sessionReconnectContext = null;
            
            // Check if session context already exists for pre-launched applications
            if (!HasSessionContext(acrSrReconnectIpcMessage.SessionId))
            {
                // Get resource via helper for it's IcaLaunchURL and Provider
                IResource resource =  await HybridLaunchReconnectionHelper.GetResourceAsync(globalState,
                    webToNativeAccountMigrationController,
                    acrSrReconnectIpcMessage.ResourceId,
                    acrSrReconnectIpcMessage.StoreUrl,
                    acrSrReconnectIpcMessage.GatewayUrl,
                    refreshProvider,
                    subscribeToRefresh,
                    unsubscribeFromRefresh
                );

                // Create session context if it doesn't exist
                sessionReconnectContext = new SessionReconnectContext
                {
                    SessionId = acrSrReconnectIpcMessage.SessionId,
                    Resource = resource
                };
            }
            

            // The ICA fetch and launch block, so they run on the thread pool. The in-progress
            // marker is removed only after they finish, so duplicates are ignored for the whole
            // attempt. A context built above with a null resource still goes through, and
            // ReconnectViaICA reports the failure. A context built above is stored only if the
            // reconnect succeeds, under the new id.
            await Task.Run(delegate { ProcessReconnectRequest(acrSrReconnectIpcMessage.SessionId, sessionReconnectContext); });
            
            // Remove session after finish Reconnect
            _activeReconnections.TryRemove(acrSrReconnectIpcMessage.SessionId, out _);
        }

        /// <summary>
        /// Processes reconnect request based on available context and method
        /// </summary>
        private void ProcessReconnectRequest(int sessionId, SessionReconnectContext sessionReconnectContext = null)
        {
            // Every exception is caught here and reported through NotifyReconnectFailed, so the
            // Task awaited by Reconnect does not fault from this method.
            try
            {
                Tracer.Launch.Trace($"Processing reconnect request for session: {sessionId}");

                // Get session context for reconnection
                SessionReconnectContext context = sessionReconnectContext ?? GetSessionContext(sessionId);
                // Reached when no context was passed and none is stored, for example after
                // RemoveSessionContext.
                if (context == null)
                {
                    string reason = $"No session context found for session: {sessionId}";
                    Tracer.Launch.Error(reason);
                    NotifyReconnectFailed(sessionId, reason);
                    return;
                }

                // Determine which launch method to use based on available context
                var launchMethod = DetermineLaunchMethod(context);
                Tracer.Launch.Trace($"Selected reconnection method: {launchMethod} for session: {sessionId}");

                // Attempt reconnection using ICA method
                int newSessionId = sessionId;
                bool reconnectSuccess = false;

                // With DetermineLaunchMethod as written, every call takes this branch.
                if (launchMethod == ReconnectionMethod.ICA)
                {
                    reconnectSuccess = ReconnectViaICA(context, out newSessionId);
                }
                else
                {
                    string reason = $"Unsupported reconnection method: {launchMethod}";
                    Tracer.Launch.Error(reason);
                    NotifyReconnectFailed(sessionId, reason);
                    return;
                }

                // Handle reconnection result
                if (reconnectSuccess && newSessionId != 0)
                {
                    Tracer.Launch.Trace($"Reconnection successful. Original session: {sessionId}, New session: {newSessionId}");
                    // Store new session information
                    UpdateSessionContext(sessionId, newSessionId, context);
                }
                else
                {
                    // No CCM notification here, because every path on which ReconnectViaICA
                    // returns false has already sent one.
                    string reason = $"Reconnection failed for session: {sessionId} using method: {launchMethod}";
                    Tracer.Launch.Error(reason);
                }
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Exception during reconnect processing for session {sessionId}: {ex.Message}");
                NotifyReconnectFailed(sessionId, "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Determines which launch method to use for reconnection based on available context
        /// </summary>
        private ReconnectionMethod DetermineLaunchMethod(SessionReconnectContext context)
        {
            // Both checks end in ICA. A context holding CLArguments falls through to the second
            // return, and so does any exception.
            try
            {
                // Check if we have the required ICA context data
                if (context.CLArguments == null || context.CLArguments.Count == 0)
                {
                    Tracer.Launch.Trace("CLArguments empty, selecting ICA method");
                    return ReconnectionMethod.ICA;
                }
                
                Tracer.Launch.Trace("No suitable context found, defaulting to ICA method");
                return ReconnectionMethod.ICA;
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Error determining launch method: {ex.Message}");
                return ReconnectionMethod.ICA; // Default fallback
            }
        }

        /// <summary>
        /// Attempts reconnection using ICA method
        /// </summary>
        private bool ReconnectViaICA(SessionReconnectContext context, out int newSessionId)
        {
            // The original id is set first so the out value is defined on every early return;
            // callers rely on the bool result.
            newSessionId = context.SessionId;

            try
            {
                Tracer.Launch.Trace($"Attempting ICA reconnection for session: {context.SessionId}");

                // Null when the helper could not find or fetch the resource.
                if (context.Resource == null)
                {
                    string reason = $"No resource available for ICA reconnection for session: {context.SessionId}";
                    Tracer.Launch.Error(reason);
                    NotifyReconnectFailed(context.SessionId, reason);
                    return false;
                }

                // Only providers that implement IICAProvider can supply ICA content; anything else
                // ends the attempt.
                var iicaProvider = context.Resource.Provider as IICAProvider;
                if (iicaProvider == null)
                {
                    string reason = $"Provider does not support ICA for session: {context.SessionId}";
                    Tracer.Launch.Error(reason);
                    NotifyReconnectFailed(context.SessionId, reason);
                    return false;
                }

                // Generate transaction ID for tracking
                string transactionId = Guid.NewGuid().ToString();

                // Create context from stored information for reconnection
                var fetchContext = new IcaFetchContext
                {
                    StrJasonLaunchParam = string.Empty,
                    LaunchUrl = context.Resource.IcaLaunchUrl.ToString(),
                    IsRequestForPreLaunch = false,
                    TransactionId = transactionId,
                    LaunchId = 0,
                    UpdateLaunchBox = null,
                    IsLaunchCancelled = () => false
                };

                // Fetch the ICA content using retry logic
                string icaContent = string.Empty;
                // Filled by the fetch below and later passed to LaunchWithSessionId as the launch
                // file.
                string icaFilePath = string.Empty;
                
                // CommsError is caught separately only so the logs name it. Both handlers write a
                // fatal user-activity entry and notify CCM.
                try
                {
                    // The fetch context has no progress callback and a cancellation check that
                    // always returns false, so nothing can stop the fetch from outside.
                    icaContent = _icaLauncher.GetICAFileRetryLoop(
                        iicaProvider, 
                        fetchContext,
                        out icaFilePath,  
                        out var originalIcaContents
                    );

                    // Null and empty content are both treated as a failed fetch.
                    if (string.IsNullOrEmpty(icaContent))
                    {
                        string reason = $"Failed to retrieve ICA content for reconnection, session: {context.SessionId}";
                        Tracer.Launch.Error(reason);
                        NotifyReconnectFailed(context.SessionId, reason);
                        return false;
                    }

                    Tracer.Launch.Trace($"Successfully retrieved ICA content for reconnection, session: {context.SessionId}");

                    // Prepare launcher context for launch
                    var launcherContext = new LauncherContext
                    {
                        Content = icaContent,
                        StoreURL = context.Resource.Provider.ConfigURL,
                        StoreSR = context.Resource.Provider.ServiceRecordId,
                        Username = context.Resource.Provider.UserName,
                        IsCloudStore = context.Resource.Provider.IsCloudAccount().ToString(),
                        LaunchCancelUrl = "",
                        OriginalIcaContent = originalIcaContents,
                        IsBackgroundSilentLaunch = false,
                        FileLocation = "",
                        IsCallFromStorebrowse = false
                    };

                    // PrepareICA runs after the fetch and before the launch. Its result is not
                    // used, and anything it throws is caught below as a retrieval failure.
                    _icaLauncher.PrepareICA(launcherContext);
                }
                catch (CommsError ex)
                {
                    string reason = $"Communication error during ICA file retrieval for reconnection: {ex.Message}";
                    Tracer.Launch.Error(reason);
                    Tracer.Launch.AOLogUserActivityFatal($"SR/ACR ICA file download failed for session {context.SessionId}. CommsError - {ex.Message}");
                    NotifyReconnectFailed(context.SessionId, reason);
                    return false;
                }
                catch (Exception ex)
                {
                    string reason = $"Exception during ICA file retrieval for reconnection: {ex.Message}";
                    Tracer.Launch.Error(reason);
                    Tracer.Launch.AOLogUserActivityFatal($"SR/ACR ICA file download failed for session {context.SessionId}. Exception - {ex.Message}");
                    NotifyReconnectFailed(context.SessionId, reason);
                    return false;
                }

                // Attempt ICA reconnection using the captured ICA information
                newSessionId = _icaLauncher.LaunchWithSessionId(icaFilePath, transactionId, context.Resource, context.SessionId);
                
                // A zero id from the launcher means failure; any other value is taken as the id of
                // the new session.
                if (newSessionId != 0)
                {
                    Tracer.Launch.Trace($"ICA reconnection successful. Original session: {context.SessionId}, New session ID: {newSessionId}");
                    return true;
                }
                else
                {
                    string reason = "ICA reconnection failed - invalid session ID returned";
                    Tracer.Launch.Error(reason);
                    NotifyReconnectFailed(context.SessionId, reason);
                    return false;
                }
            }
            catch (Exception ex)
            {
                string reason = $"Exception during ICA reconnection for session {context.SessionId}: {ex.Message}";
                Tracer.Launch.Error(reason);
                NotifyReconnectFailed(context.SessionId, reason);
                return false;
            }
        }

        /// <summary>
        /// Updates session context and transfers resource data to new session
        /// </summary>
        private void UpdateSessionContext(int originalSessionId, int newSessionId, SessionReconnectContext originalContext)
        {
            // Example: session 12 reconnects as 34. The entry for 12 is removed, then a new
            // context under 34 holds the same resource and a copy of the arguments. Between those
            // two steps HasSessionContext is false for both ids. Errors are traced only.
            try
            {
                // Remove old session
                RemoveSessionContext(originalSessionId);

                // Store new session context with new ID
                var newContext = new SessionReconnectContext
                {
                    SessionId = newSessionId,
                    Resource = originalContext.Resource
                };

                // Transfer dictionary data to new session
                foreach (var kvp in originalContext.CLArguments)
                {
                    // The entries are copied into the new context's own dictionary, so the old and
                    // new contexts never share one.
                    newContext.CLArguments[kvp.Key] = kvp.Value;
                }

                StoreSessionContextWithId(newSessionId, newContext);
                Tracer.Launch.Trace($"Updated session context from {originalSessionId} to {newSessionId}");
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Error updating session context: {ex.Message}");
            }
        }

        /// <summary>
        /// Notifies reconnect failure through CCM
        /// </summary>
        private void NotifyReconnectFailed(int sessionId, string reason)
        {
            // A non-zero CCM result and any exception are only traced, so a failure report never
            // propagates to the caller.
            try
            {
                // Use CCM to notify reconnect failure
                int ccmResult = UnsafeNativeMethods.CCMInSessionReconnectNotifyError(sessionId, reason);
                
                if (ccmResult == 0)
                {
                    Tracer.Launch.Trace($"Successfully notified reconnect failure for session: {sessionId}, Reason: {reason}");
                }
                else
                {
                    Tracer.Launch.Error($"Failed to notify reconnect failure. CCM Result: {ccmResult}, Session: {sessionId}, Reason: {reason}");
                }
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Exception notifying reconnect failure for session {sessionId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if reconnection is in progress for a session
        /// </summary>
        public bool IsReconnectionInProgress(int sessionId)
        {
            // True only between the TryAdd and TryRemove in Reconnect for that id.
            return _activeReconnections.ContainsKey(sessionId);
        }

        /// <summary>
        /// Gets active reconnection count for monitoring
        /// </summary>
        public int ActiveReconnectionCount => _activeReconnections.Count;

        #region Session Context Management

        /// <summary>
        /// Stores session context with CLLaunch parameters for ICA reconnection
        /// </summary>
        public void StoreSessionContext(int sessionId, string url, string transactionId, 
            IResource resource, string originalIcaContents_, string icaFilePath_,
            Dictionary<string, string> clArguments_, string cmdLine_)
        {
            // Builds a context holding the session id, resource and a copy of the CL arguments. A
            // null argument dictionary leaves the context's dictionary empty.
            try
            {
                var context = new SessionReconnectContext
                {
                    SessionId = sessionId,
                    Resource = resource
                };

                // Store CLArguments for ICA reconnection
                if (clArguments_ != null)
                {
                    foreach (var kvp in clArguments_)
                    {
                        context.CLArguments[kvp.Key] = kvp.Value;
                    }
                }

                // An existing entry for the same id is replaced, not merged.
                _sessionContexts.AddOrUpdate(sessionId, context, (key, oldValue) => context);
                Tracer.Launch.Trace($"Session context stored for SessionId: {sessionId}");
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Failed to store session context for SessionId: {sessionId}, Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets session context by session ID
        /// </summary>
        public SessionReconnectContext GetSessionContext(int sessionId)
        {
            // Returns null when the id is not stored.
            _sessionContexts.TryGetValue(sessionId, out var context);
            return context;
        }

        /// <summary>
        /// Removes session context by session ID
        /// </summary>
        public void RemoveSessionContext(int sessionId)
        {
            // Removing an id that is not stored does nothing, and no trace is written.
            if (_sessionContexts.TryRemove(sessionId, out _))
            {
                Tracer.Launch.Trace($"Session context removed for SessionId: {sessionId}");
            }
        }

        /// <summary>
        /// Checks if session context exists for the given session ID
        /// </summary>
        public bool HasSessionContext(int sessionId)
        {
            return _sessionContexts.ContainsKey(sessionId);
        }

        /// <summary>
        /// Gets all session contexts
        /// </summary>
        public IEnumerable<SessionReconnectContext> GetAllSessionContexts()
        {
            // ConcurrentDictionary.Values returns a copy taken at call time, so later changes do
            // not appear in it.
            return _sessionContexts.Values;
        }

        /// <summary>
        /// Stores session context with a specific session ID for tracking
        /// </summary>
        public void StoreSessionContextWithId(int sessionId, SessionReconnectContext context)
        {
            try
            {
                // The context's own SessionId is overwritten so the key and the value agree. This
                // changes the caller's object.
                context.SessionId = sessionId;
                _sessionContexts.AddOrUpdate(sessionId, context, (key, oldValue) => context);
                Tracer.Launch.Trace($"Session context stored with explicit ID: {sessionId}");
            }
            catch (Exception ex)
            {
                Tracer.Launch.Error($"Failed to store session context with ID: {sessionId}, Error: {ex.Message}");
            }
        }

        #endregion
    }
}
