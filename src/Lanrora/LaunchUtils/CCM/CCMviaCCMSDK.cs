/*
 * Wraps a native CCM SDK in an instance that initializes it on construction, uninitializes it in
 * the finalizer, and forwards native callbacks into the launch, progress-UI, AAD SSO and
 * session-manager code. A caller constructs the object with a connection name and then calls
 * SubscribeCCMEvents, which registers instance methods as native callbacks. Session, application
 * and sharing callbacks record the latest IDs and flags in fields and pass each event to
 * SessionManager.Instance. The connection lease callback turns lease results into launch,
 * reconnect and progress-box events, keyed by resource ID and launch box ID. The remaining methods
 * pass through to native enumerate, launch, disconnect, logoff and terminate calls and return the
 * native status. Subscription is guarded by a static flag, so within a process only the first
 * subscribing instance registers callbacks.
 */
using Lanrora.BaseClassLibrary.ConnectionLease;
using Lanrora.BaseClassLibrary.AADSSO;
using Lanrora.Logger;
using Lanrora.BaseClassLibrary.Shims;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Lanrora.LaunchUtils.CCM
{
    public class CCMviaCCMSDK
    {
        /// <summary>
        /// Set to true by OnSessionStateEvents on each session state event and never reset in this
        /// class.
        /// </summary>
        private bool sessionStateEventReceived; // Flag to check whether we got the event or not...
        /// <summary>
        /// Backing field of SessionShareingEventReceived; OnSessionSharingEvent sets it through
        /// that property.
        /// </summary>
        private bool sessionSharingEventReceived; // Flag to check whether we got the event or not...
        /// <summary>
        /// Set to true by OnApplicationEvents for every application event, whatever its kind.
        /// </summary>
        private bool applicationEventReceived; // Flag to check whether we got the event or not...
        /// <summary>
        /// Set to true by OnClientEvents for every connection event ID, including IDs its switch
        /// does not name.
        /// </summary>
        private bool clientEventReceived; // Flag to check whether we got the event or not...
        /// <summary>
        /// Set only by the Terminated case of OnSessionStateEvents; the other ending events leave
        /// it false.
        /// </summary>
        private bool sessionTerminated; // Flag to check whether we got the event or not...
        /// <summary>
        /// Static, so it is shared by all instances: once any instance has subscribed,
        /// SubscribeCCMEvents on every other instance skips registration. Nothing in this class
        /// sets it back to false.
        /// </summary>
        static bool eventSubscribed= false;
        // Delegates
        CCMSessionEventCallbackFP sessionEventCallBack;

        /// <summary>
        /// Each callback field holds the delegate handed to native code, so the delegate stays
        /// reachable for as long as this instance is; the GC.KeepAlive calls after subscribing only
        /// extend reachability to that point in the method.
        /// </summary>
        CCMApplicationEventCallbackFP applicationEventCallBack;

        CCMConnectionEventCallbackFP connectionEventCallBack;

        CCMSessionSharingEventCallbackFP sessionSharingEventCallBack;

        CCMConnectionLeaseEventCallbackFP connectionLeaseEventCallBack;

        CCMAzureADSSOnEventCallbackFP azureADSSOnEventCallback;

        /// <summary>
        /// Callers can read and reset this flag; OnSessionSharingEvent sets it to true.
        /// </summary>
        public bool SessionShareingEventReceived
        {
            get
            {
                return sessionSharingEventReceived;
            }

            set
            {
                sessionSharingEventReceived = value;
            }
        }
        /// <summary>
        /// Grows by one entry for every application event, whatever its kind, so the same
        /// application ID can appear several times. It is cleared only when SubscribeCCMEvents
        /// registers application callbacks.
        /// </summary>
        public List<int> applicationIDFromApplicationEvent = new List<int>(); // App ID from Application event
        /// <summary>
        /// Stays -1 until a session state event arrives; from then on it holds the ID from the most
        /// recent event of any session.
        /// </summary>
        public int sessionIDFromSessionEvent;
        /// <summary>
        /// Stays -1 until the constructor runs Initialize. SubscribeCCMEvents treats S_OK and 65522
        /// as usable and any other value as failure.
        /// </summary>
        public Int32 ccmInitializeResult = -1;
        /// <summary>
        /// Written only by the finalizer, so it stays -1 until the finalizer runs.
        /// </summary>
        public Int32 ccmUnInitializeResult = -1;
        /// <summary>
        /// The return value of CCMInitialize is discarded here; the outcome is kept in
        /// ccmInitializeResult, which SubscribeCCMEvents checks again.
        /// </summary>
        public CCMviaCCMSDK(string connectionName)
        {
            sessionIDFromSessionEvent = -1;
            CCMInitialize(connectionName);
        }
        /// <summary>
        /// Returns the raw result when initialization failed. On S_OK or 65522 it returns the fixed
        /// code 65540 instead, so a caller that wants the exact success code has to read
        /// ccmInitializeResult. Example: a native result of 65522 is stored, and the caller gets
        /// 65540.
        /// </summary>
        public Int32 CCMInitialize(string connectionName)
        {
            ccmInitializeResult = Initialize(connectionName);
            //Process the result:
            if (ccmInitializeResult != (Int32)HRESULT.S_OK && ccmInitializeResult != 65522)
            {
                return ccmInitializeResult;
            }

            return 65540;
        }
        /// <summary>
        /// Uninitialization happens only here, so it runs on the finalizer thread whenever the GC
        /// finalizes the object, not at a fixed point in the program.
        /// </summary>
        ~CCMviaCCMSDK()
        {
            ccmUnInitializeResult = Uninitialize();
        }
        /// <summary>
        /// Returns the initialization failure code unchanged; otherwise it returns 65540, whether
        /// or not this call registered any callbacks. If waitForEvents is false, or any instance
        /// has already subscribed, nothing is registered.
        /// </summary>
        public Int32 SubscribeCCMEvents(bool waitForEvents)
        {
            if (ccmInitializeResult != (Int32)HRESULT.S_OK && ccmInitializeResult != 65522)
            {
                // If we cannot init CCM
                return ccmInitializeResult;
            }
            // Because of the static flag this block runs once per process: an instance that
            // subscribes later gets no callbacks of its own, and events keep updating the fields
            // of the first instance.
            if (waitForEvents == true && !eventSubscribed)
            {
                // When this flag is off, session state, application, connection and sharing events
                // are not subscribed, so the fields those callbacks update keep their initial
                // values. Lease and AAD SSO subscription below still happen.
                if (Config.IsNewLaunchExpEnabled)
                {
                    // The delegate is assigned to the field before it is passed to native code.
                    // Native code receives only a function pointer, so the field is the managed
                    // reference that stops the delegate from being collected.
                    sessionEventCallBack = OnSessionStateEvents;
                    CCMSubscribeSessionStateEvents(sessionEventCallBack, IntPtr.Zero);
                    GC.KeepAlive(sessionEventCallBack);
                    // Set the sessionid as -1 to indicate end
                    sessionIDFromSessionEvent = -1;
                    applicationEventCallBack = OnApplicationEvents;
                    CCMSubscribeApplicationEvents(applicationEventCallBack, IntPtr.Zero);
                    GC.KeepAlive(applicationEventCallBack);
                    // Clear the IDs
                    applicationIDFromApplicationEvent.Clear();
                    connectionEventCallBack = OnClientEvents;
                    CCMSubscribeConnectionEvents(connectionEventCallBack, IntPtr.Zero);
                    GC.KeepAlive(connectionEventCallBack);

                    // CCM Session Sharing Event
                    sessionSharingEventCallBack = OnSessionSharingEvent;
                    CCMSubscribeSessionSharingEvents(sessionSharingEventCallBack, IntPtr.Zero);
                    GC.KeepAlive(sessionSharingEventCallBack);
                }
                // Lease events are subscribed whatever the launch flag says; AAD SSO events are
                // subscribed only when Config.AADSSOEnabled is true.
                SubscribeCLEvent();
                // Subscribe AAD SSO event.
                SubscribeAadSsoEvent();
                // Set whatever the native subscribe calls returned, since those wrappers only
                // trace their results.
                eventSubscribed = true;
            }
            return 65540;
        }
        /// <summary>
        /// Public, so it can also be called outside SubscribeCCMEvents; each call replaces the
        /// stored delegate and passes it to the native subscribe call again.
        /// </summary>
        public void SubscribeCLEvent()
        {
            connectionLeaseEventCallBack = OnConnectionLeaseEvent;
            CCMSubscribeConnectionLeaseEvents(connectionLeaseEventCallBack, IntPtr.Zero);
            GC.KeepAlive(connectionLeaseEventCallBack);
        }

        /// <summary>
        /// Does nothing when Config.AADSSOEnabled is false, and azureADSSOnEventCallback then stays
        /// null.
        /// </summary>
        public void SubscribeAadSsoEvent()
        {
            if (Config.AADSSOEnabled)
            {
                azureADSSOnEventCallback = OnAADSSOnEvent;
                CCMSubscribeAzureADSSOnEvents(azureADSSOnEventCallback, IntPtr.Zero);
                GC.KeepAlive(azureADSSOnEventCallback);
            }
        }

        #region CCM SDK Wrapper
        /// <summary>
        /// The native result is passed through unchanged. 65523 only marks a managed exception
        /// thrown during the call, and that exception is traced first.
        /// </summary>
        public int Initialize(string connectionName)
        {
            // This S_OK default is either overwritten by the native result or bypassed by the
            // early return, so it is never returned on its own.
            Int32 iReturn = (Int32)HRESULT.S_OK;
            try
            {
                iReturn = UnsafeNativeMethods.CCMInitialize(connectionName);
            }
            catch (Exception e)
            {
                Tracer.Launch.Trace(e.ToString());
                return 65523;
            }
            return iReturn;
        }
        /// <summary>
        /// Called from the finalizer, so managed exceptions from the native call are logged and
        /// mapped to 65523, as in Initialize.
        /// </summary>
        public Int32 Uninitialize()
        {
            try
            {
                return UnsafeNativeMethods.CCMUninitialize();
            }
            catch (Exception e)
            {
                Tracer.Launch.Trace(e.ToString());
                return 65523;
            }
        }

        // This function will be called to process the client events.
        public void OnClientEvents(IntPtr CCMConnectionEventContext, Int32 CCMConnectionID, CCMClientEventID CCMEventID)
        {
            // Set for every event ID. IDs the switch does not name get only the connection ID
            // trace below.
            clientEventReceived = true; // Setting to true to indicate we've got this event...
            switch (CCMEventID)
            {
                case CCMClientEventID.CCMClientEvent_Connect:
                    Tracer.Launch.Trace("CCMClientEvent_Connect event received...");
                    break;
                case CCMClientEventID.CCMClientEvent_Disconnect:
                    Tracer.Launch.Trace("CCMClientEvent_Disconnect event received...");
                    break;
            }
            Tracer.Launch.Trace("Connection ID is: {0}", CCMConnectionID);
        }

        /// <summary>
        /// Maps a lease event to three decisions: launch ICA, reconnect the workspace, and whether
        /// the progress box counts as resolved. Only LeaseLaunchFailed can request a reconnect, and
        /// in that case it never requests an ICA launch, so at most one of the two launch events is
        /// raised.
        /// </summary>
        public void OnConnectionLeaseEvent(IntPtr CCMConnectionEventContext, Int32 CLSessionID, Int32 CCMSessionId, String resourceId, String correlationId, int launchBoxId, int errorId, CCMCLEventError CCMEventID)
        {
            Tracer.ConnectionLeasing.Trace(correlationId + ":OnConnectionLeaseEvent Event received - " + CCMEventID.ToString());
            // An errorId of 0 is treated as no error. Any other value is logged, but it changes
            // the outcome only for LeaseLaunchFailed and VSR_DENY.
            if (errorId != 0)
            {
                Tracer.ConnectionLeasing.Error(correlationId + ":Error Code received - " + errorId.ToString());
            }
            bool shouldLaunchIca = false;
            bool shouldReconnect = false;
            bool dismissBox = false;
            switch (CCMEventID)
            {
                // Example: LeaseLaunchFailed with the expired-lease error gives a reconnect and a
                // resolved box. With any other errorId it falls back to an ICA launch, also with a
                // resolved box.
                case CCMCLEventError.CCM_ConnectionLeaseEvent_LeaseLaunchFailed:
                    if(errorId == (int)CCMCLClientError.CLIENT_ERROR_CONNECTIONLEASE_EXPIRED)
                    {
                        shouldReconnect = true;
                    }
                    else
                    {
                        shouldLaunchIca = true;
                    }
                    dismissBox = true;
                    break;
                // With the expired-lease error nothing is set, so no launch is raised and the
                // progress box gets NotResolved. Any other errorId launches ICA and resolves the
                // box.
                case CCMCLEventError.CCM_ConnectionLeaseEvent_VSR_DENY:
                    if(errorId != (int)CCMCLClientError.CLIENT_ERROR_CONNECTIONLEASE_EXPIRED)
                    {
                        shouldLaunchIca = true;
                        dismissBox = true;
                    }
                    break;
                case CCMCLEventError.CCM_ConnectionLeaseEvent_Invalid:
                    shouldLaunchIca = true;
                    dismissBox = true;
                    break;
                // Both allowed outcomes only resolve the box; no launch event is raised for them.
                case CCMCLEventError.CCM_ConnectionLeaseEvent_VSR_ALLOW:
                case CCMCLEventError.CCM_ConnectionLeaseEvent_VSR_ALLOWTARGET:
                    dismissBox = true;
                    break;
                // The telemetry cases raise their own event directly and leave all three flags
                // false, so an existing progress box is sent NotResolved.
                case CCMCLEventError.CCM_ConnectionLeaseEvent_TelemetryLaunch_Succeeded:
                    Tracer.ConnectionLeasing.Trace(correlationId + ": Telemetry launch succeeded.");
                    LaunchTypeEventArgs succeededArgs = new LaunchTypeEventArgs();
                    succeededArgs.launchType = LaunchTypeEventArgs.LaunchTypeEvent.TelemetryLaunchSucceeded;
                    // The success event carries an empty error code, while the failure case below
                    // carries errorId as text.
                    succeededArgs.errorCode = string.Empty;
                    // If no handler is registered for resourceId, the event is dropped without a
                    // trace.
                    LaunchHandler succeededHandler = LaunchHandler.GetLaunchHandler(resourceId);
                    if (succeededHandler != null)
                    {
                        succeededHandler.RaiseEvent(succeededArgs);
                    }
                    break;

                case CCMCLEventError.CCM_ConnectionLeaseEvent_TelemetryLaunch_Failed:
                    Tracer.ConnectionLeasing.Trace(correlationId + ": Telemetry launch failed.");
                    LaunchTypeEventArgs failedArgs = new LaunchTypeEventArgs();
                    failedArgs.launchType = LaunchTypeEventArgs.LaunchTypeEvent.TelemetryLaunchFailed;
                    failedArgs.errorCode = errorId.ToString();
                    LaunchHandler failedHandler = LaunchHandler.GetLaunchHandler(resourceId);
                    if (failedHandler != null)
                    {
                        failedHandler.RaiseEvent(failedArgs);
                    }
                    break;

            }
            // Runs for every event ID, including unnamed ones, which leave dismissBox false. The
            // int is cast to uint before the lookup, so a negative ID such as -1 becomes
            // 4294967295.
            if (ProgressUIHandler.Contains((uint)launchBoxId))
            {
                var progressUIHandler = ProgressUIHandler.Get((uint)launchBoxId);
                CLResolutionEventArgs resolutionArgs = new CLResolutionEventArgs();
                resolutionArgs.state = dismissBox ? CLResolutionEventArgs.CLResolutionState.Success : CLResolutionEventArgs.CLResolutionState.NotResolved;
                // The null-conditional skips raising the event if Get returns null.
                progressUIHandler?.RaiseEvent(resolutionArgs);
            }
            LaunchHandler launchHandler = null;
            if (shouldLaunchIca || shouldReconnect)
            {
                
                // Looked up once and shared by both branches below; the telemetry cases did their
                // own lookups above.
                launchHandler = LaunchHandler.GetLaunchHandler(resourceId);
            }
            // No launch is raised when no handler is registered for resourceId.
            if (shouldLaunchIca && launchHandler != null)
            {
                Tracer.ConnectionLeasing.Trace(correlationId + ":Raising an event to initiate ICA Launch");
                // errorCode is left unset on this event, unlike on the reconnect event below.
                LaunchTypeEventArgs launchIcaArgs = new LaunchTypeEventArgs();
                launchIcaArgs.launchType = LaunchTypeEventArgs.LaunchTypeEvent.launchIca;
                launchHandler.RaiseEvent(launchIcaArgs);
            }
            if (shouldReconnect && launchHandler != null)
            {
                Tracer.ConnectionLeasing.Trace(correlationId + ":Raising an event to initiate reconnect to workspace");
                LaunchTypeEventArgs reconnectArgs = new LaunchTypeEventArgs();
                reconnectArgs.launchType = LaunchTypeEventArgs.LaunchTypeEvent.launchWorkSpcaeReconnect;
                // The reconnect event carries the lease error code as text, so the receiver can
                // see why the lease failed.
                reconnectArgs.errorCode = errorId.ToString();
                launchHandler.RaiseEvent(reconnectArgs);
            }
        }
        /// <summary>
        /// Only two event IDs take action. ReadyForAADSSOnInfo hands the device ID and session ID
        /// to the launch handler taken for CCMSessionID, and HostSSOnUnsupported takes that handler
        /// and discards it. Other IDs are only traced. The args are built before the ID is checked,
        /// even for IDs that never use them.
        /// </summary>
        public void OnAADSSOnEvent(IntPtr CCMAzureADSSOnEventContext, Int32 CLSessionID, Int32 CCMSessionID, CCMClientAADSSOEventID CCMAzureADSSOnEventID, int errorCode, String pAzureDeviceId)
        {

            AADSSOCCMEventArgs evt = new AADSSOCCMEventArgs(pAzureDeviceId, CCMSessionID);
            Tracer.AADSSO.Trace($"OnAADSSOnEvent() called. CCMSessionID:{CCMSessionID}, CCMClientAADSSOEventID:{CCMAzureADSSOnEventID}, errorCode:{errorCode}, AzureDeviceID:{pAzureDeviceId}.");
            if (CCMAzureADSSOnEventID == CCMClientAADSSOEventID.CCMAzureADEvent_ReadyForAADSSOnInfo)
            {
                // Handlers are looked up by the CCM session ID, not by CLSessionID. If no handler
                // comes back, the event is dropped after the trace.
                var handler = CcmLaunchHandler.PopCcmLaunchHandler(CCMSessionID);

                Tracer.AADSSO.Trace("CCMAzureADEvent_ReadyForAADSSOnInfo event received. OnAADSSOn event raised");
                if (handler == null)
                {
                    return;
                }
                handler.RaiseEvent(evt);
            }
            else if (CCMAzureADSSOnEventID == CCMClientAADSSOEventID.CCMAzureADEvent_HostSSOnUnsupported)
            {
                //Remove the callback from the collection.
                CcmLaunchHandler.PopCcmLaunchHandler(CCMSessionID);
                Tracer.AADSSO.Trace("Host doesn't support AAD SSO");
            }
        }

        /// <summary>
        /// The native return code is traced but not returned, so callers get no success or failure
        /// signal; the other Subscribe wrappers work the same way.
        /// </summary>
        public void CCMSubscribeConnectionEvents(Delegate onClientEventsCallBackFC, IntPtr pContext)
        {
            int result = UnsafeNativeMethods.CCMSubscribeConnectionEvents(onClientEventsCallBackFC, pContext);
            Tracer.Misc.Trace($"CCMSubscribeConnectionEvents Result {result}");
        }
        public void CCMSubscribeConnectionLeaseEvents(Delegate onConnectionLeaseEventsCallBackFC, IntPtr pContext)
        {
            int result = UnsafeNativeMethods.CCMSubscribeConnectionLeaseEvents(onConnectionLeaseEventsCallBackFC, pContext);
            Tracer.Misc.Trace($"CCMSubscribeConnectionLeaseEvents Result {result}");

        }

        /// <summary>
        /// Traced to the AADSSO channel rather than Misc, matching the AAD SSO callback.
        /// </summary>
        public void CCMSubscribeAzureADSSOnEvents(Delegate onAzureADSSOOnEventsCallBackFC, IntPtr pContext)
        {
            int result = UnsafeNativeMethods.CCMSubscribeAzureADSSOnEvents(onAzureADSSOOnEventsCallBackFC, pContext);
            Tracer.AADSSO.Trace($"CCMSubscribeAzureADSSOnEvents Result {result}");
        }

        // This function will be called to process the session sharing event.
        public void OnSessionSharingEvent(IntPtr CCMSessionSharingEventContext, String TransactionId, Int32 CCMSessionID1, Int32 CCMSessionID2, Int32 EventID)
        {
            // Sets the flag through the property, so callers see it through
            // SessionShareingEventReceived.
            SessionShareingEventReceived = true;// Setting to true to indicate we've got this event...
            Tracer.Launch.Trace("In the OnSessionSharingEvents call....");
            Tracer.Launch.Trace("Transaction ID: {0}", TransactionId);
            Tracer.Launch.Trace("Session 1 ID: {0}", CCMSessionID1);
            Tracer.Launch.Trace("Session 2 ID: {0}", CCMSessionID2);
            // EventID is only traced. SessionManager receives the transaction ID and both session
            // IDs, but not the event ID.
            Tracer.Launch.Trace("CCMSessionSharingEventID: {0}", EventID);
            SessionManager.Instance.NotifySessionSharingEvent(TransactionId, CCMSessionID1, CCMSessionID2);
            // Keep this from getting collected by the garbage collector.
            GC.KeepAlive(CCMSessionSharingEventContext);
        }

        public void CCMSubscribeSessionSharingEvents(Delegate onSessionSharingEventsCallBackFC, IntPtr pContext)
        {
            int result = UnsafeNativeMethods.CCMSubscribeSessionSharingEvents(onSessionSharingEventsCallBackFC, pContext);
            Tracer.Misc.Trace($"CCMSubscribeSessionSharingEvents Result {result}");
        }

        // The function that will be called to process the session state events...
        public void OnSessionStateEvents(IntPtr CCMSessionEventContext, Int32 CCMSessionID, CCMSessionStateEventID CCMEventID)
        {
            // Overwritten on every event, so when several sessions exist it holds whichever
            // session reported last.
            sessionIDFromSessionEvent = CCMSessionID; // Save this id for future reference...
            sessionStateEventReceived = true;
            // we've got the session state event...
            Console.ForegroundColor = ConsoleColor.Yellow;
            // Each case only logs, except Terminated and Connected, which also set flags. IDs that
            // are not listed get no log here but still reach the notification below.
            switch (CCMEventID)
            {
                case CCMSessionStateEventID.CCMSessionStateEvent_ACRReconnected:
                    Tracer.Launch.Trace("CCMSessionStateEvent_ACRReconnected recieved ....");
                    // User-activity entries start with Config.SupportabilityPrefix followed by
                    // Config.SupportabilityLaunch. The severity depends on the case: Fatal for
                    // ConnectFailed, Error for ACRReconnectFailed and Warning for UserCancelled.
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Network was disrupted, connected back now. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_ACRReconnectFailed:
                    Tracer.Launch.Trace("CCMSessionStateEvent_ACRReconnectFailed received....");
                    Tracer.Launch.AOLogUserActivityError($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Network disrupted, couldn't connect back. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_ACRReconnecting:
                    Tracer.Launch.Trace("CCMSessionStateEvent_ACRReconnecting received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Network disrupted, reconnecting. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_CGPDisconnect:
                    Tracer.Launch.Trace("CCMSessionStateEvent_CGPDisconnect received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} CommonGatewayProtocol(CGP) Disconnect. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_CGPReconnect:
                    Tracer.Launch.Trace("CCMSessionStateEvent_CGPReconnect received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} CommonGatewayProtocol(CGP) Reconnect. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_ConnectFailed:
                    Tracer.Launch.Trace("CCMSessionStateEvent_ConnectFailed received....");
                    Tracer.Launch.AOLogUserActivityFatal($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session launch failed. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_Connecting:
                    Tracer.Launch.Trace("CCMSessionStateEvent_Connecting received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session connecting. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_Displayed:
                    Tracer.Launch.Trace("CCMSessionStateEvent_Displayed received....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_FullScreen:
                    Tracer.Launch.Trace("CCMSessionStateEvent_FullScreen received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} FullScreen mode. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_Initialized:
                    Tracer.Launch.Trace("CCMSessionStateEvent_Initialized received....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_InvalidLicense:
                    Tracer.Launch.Trace("CCMSessionStateEvent_InvalidLicense received....");
                    Tracer.Launch.AOLogUserActivityFatal($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Invalid license. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_LogOn:
                    Tracer.Launch.Trace("CCMSessionStateEvent_LogOn received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session logon was Successful. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_LogOnFailed:
                    Tracer.Launch.Trace("CCMSessionStateEvent_LogOnFailed received....");
                    Tracer.Launch.AOLogUserActivityError($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session logon failed. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_PublishedAppLaunchFailed:
                    Tracer.Launch.Trace("CCMSessionStateEvent_PublishedAppLaunchFailed received....");
                    Tracer.Launch.AOLogUserActivityFatal($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} Published app launch failed. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_RefusedByEarlyAuthentication:
                    Tracer.Launch.Trace("CCMSessionStateEvent_RefusedByEarlyAuthentication received....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_ResolvingApp:
                    Tracer.Launch.Trace("CCMSessionStateEvent_ResolvingApp received....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_SeamlessMode:
                    Tracer.Launch.Trace("CCMSessionStateEvent_SeamlessMode received....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_UserCancelled:
                    Tracer.Launch.Trace("CCMSessionStateEvent_UserCancelled received....");
                    Tracer.Launch.AOLogUserActivityWarning($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session launch was cancelled. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_Created:
                    Tracer.Launch.Trace("CCMSessionStateEvent_Created received ....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_Terminated:
                    Tracer.Launch.Trace("CCMSessionStateEvent_Terminated received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session was terminated. SessionId: {CCMSessionID}");
                    // This is the only place sessionTerminated is set; SessionFinalTerminate and
                    // TerminateRequestedByVDA leave it false.
                    sessionTerminated = true;
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_PublishedAppLaunched:
                    Tracer.Launch.Trace("CCMSessionStateEvent_PublishedAppLaunched received....");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_Connected:
                    Tracer.Launch.Trace("CCMSessionStateEvent_Connected received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session connection was successful. SessionId: {CCMSessionID}");
                    sessionStateEventReceived = true;
                    break;

                case CCMSessionStateEventID.CCMSessionStateEvent_TerminateRequestedByVDA:
                    Tracer.Launch.Trace("CCMSessionStateEvent_TerminateRequestedByVDA received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session termination was requested by VDA. SessionId: {CCMSessionID}");
                    break;

                case CCMSessionStateEventID.CCMSessionStateEvent_SessionFinalTerminate:
                    Tracer.Launch.Trace("CCMSessionStateEvent_SessionFinalTerminate received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} ICA session final termination was requested. SessionId: {CCMSessionID}");
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_BeginSessionReconnect:
                    Tracer.Launch.Trace("CCMSessionStateEvent_BeginSessionReconnect received....");
                    Tracer.Launch.AOLogUserActivityInfo($"{Config.SupportabilityPrefix}{Config.SupportabilityLaunch} SR/ACR reconnect experience initiated. SessionId: {CCMSessionID}");
                    break;

            }
            // Notify the session changed...
            SessionManager.Instance.NotifySessionStateChanged(CCMSessionID, CCMEventID);
            // SessionManager.Instance has just been notified of this event, whether or not the
            // switch named its ID.
            Tracer.Launch.Trace("CCMSessionID: {0}", CCMSessionID);
            // Keep this from getting collected by the garbage collector.
            GC.KeepAlive(CCMSessionEventContext);
        }
        public void CCMSubscribeSessionStateEvents(Delegate onSessionStateEventsCallBackFC, IntPtr pContext)
        {
            int result = UnsafeNativeMethods.CCMSubscribeSessionStateEvents(onSessionStateEventsCallBackFC, pContext);
            Tracer.Misc.Trace($"CCMSubscribeSessionStateEvents Result {result}");
        }

        // This function called to process application events...
        public void OnApplicationEvents(IntPtr CCMApplicationEventContext, Int32 CCMSessionID, Int32 CCMApplicationID, CCMApplicationEventID CCMEventID)
        {
            // Save this one as we will need this for OnApplicationEvents call...
            applicationIDFromApplicationEvent.Add(CCMApplicationID);
            // The ID is added to the list before the switch, so the list also collects IDs from
            // Terminate, IconChanged and TitleChanged events.
            applicationEventReceived = true;
            // we've got the application event...
            Console.ForegroundColor = ConsoleColor.Yellow;
            // Only Launch does extra work: it fetches the application info for logging.
            switch (CCMEventID)
            {
                case CCMApplicationEventID.CCMApplicationEvent_Launch:
                    Tracer.Launch.Trace("CCMApplicationEvent_Launch received....");
                    CCMICAApplication application;

                    // CCMGetApplicationInfo also returns S_OK when the copy threw and a default
                    // struct was returned, so the logged name and title can then be empty.
                    if (CCMGetApplicationInfo(CCMApplicationID, out application) == (Int32)HRESULT.S_OK)
                    {
                        Tracer.Launch.Trace("Application Name: " + application.FriendlyName + ", Title: " + application.Title);
                    }
                    break;
                case CCMApplicationEventID.CCMApplicationEvent_Terminate:
                    Tracer.Launch.Trace("CCMApplicationEvent_Terminate received....");
                    break;
                case CCMApplicationEventID.CCMApplicationEvent_IconChanged:
                    Tracer.Launch.Trace("CCMApplicationEvent_IconChanged received....");
                    break;
                case CCMApplicationEventID.CCMApplicationEvent_TitleChanged:
                    Tracer.Launch.Trace("CCMApplicationEvent_TitleChanged received....");
                    break;
            }
            // Notify the session changed...
            SessionManager.Instance.NotifyApplicationStateChanged(CCMSessionID, CCMEventID);
            Tracer.Launch.Trace($"SessionId: {CCMSessionID}, CCMApplicationID: {CCMApplicationID}");
            // Keep this from getting collected by the garbage collector.
            GC.KeepAlive(CCMApplicationEventContext);
        }
        /// <summary>
        /// Copies the native application record into a managed struct and frees the native buffer.
        /// If the native call fails, its code is returned with a default struct and no free is
        /// called. After a successful native call the buffer is freed once, with
        /// ErrorCodes.ONE_ELEMENT as the count, and S_OK is returned even if the copy threw.
        /// </summary>
        public int CCMGetApplicationInfo(Int32 applicationID,
                                                  out CCMICAApplication application)
        {
            IntPtr pApplication = IntPtr.Zero;
            Int32 iReturn = UnsafeNativeMethods.CCMGetApplicationInfo(applicationID, out pApplication);
            if (iReturn != (Int32)HRESULT.S_OK)
            {
                application = new CCMICAApplication();
                return iReturn;
            }
            try
            {
                // PtrToStructure copies the fields into managed memory, so the returned struct
                // does not depend on pApplication after the buffer is freed below.
                application = (CCMICAApplication)Marshal.PtrToStructure(pApplication, typeof(CCMICAApplication));

            }
            catch (Exception ex)
            {
                application = new CCMICAApplication();
                Tracer.Launch.Trace("CCMGetApplicationInfo: Got the exception with {0}", ex.ToString());
            }
            // The free comes after the try/catch, so the buffer is released whether or not the
            // copy succeeded.
            UnsafeNativeMethods.CCMFreeICAApplication((int)ErrorCodes.ONE_ELEMENT, pApplication);
            return (Int32)HRESULT.S_OK;
        }
        public void CCMSubscribeApplicationEvents(Delegate OnApplicationEventsCallBackFC, IntPtr pContext)
        {
            int result = UnsafeNativeMethods.CCMSubscribeApplicationEvents(OnApplicationEventsCallBackFC, pContext);
            Tracer.Misc.Trace($"CCMSubscribeApplicationEvents Result {result}");
        }

        /// <summary>
        /// Marshals the name-value pairs into a pinned byte buffer laid out as a native array, and
        /// passes a native 8-byte slot for the session handle. nameValuePairs must hold at least
        /// numberOfNameValuePair entries, or the indexing throws. On failure the native code is
        /// returned and sessionHandle keeps its incoming value; on success it receives the value
        /// read back from the slot.
        /// </summary>
        public Int32 CCMLaunchApplicationViaConnectionLease(Int32 numberOfNameValuePair,
                                                                  NameValuePair[] nameValuePairs,
                                                                  ref Int64 sessionHandle)
        {
            //Convert a 64 bit integer to native memory
            IntPtr sessionPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int64)));
            // Pinning stops the array from moving while native code reads it through
            // AddrOfPinnedObject; the buffer holds one struct size per pair.
            GCHandle nameValuePairHandle = GCHandle.Alloc(new byte[Marshal.SizeOf(typeof(NameValuePair)) * numberOfNameValuePair], GCHandleType.Pinned);

            //Copy to unmanaged memory
            for (int i = 0; i < numberOfNameValuePair; i++)
            {
                // Example: if NameValuePair marshals to 16 bytes, pair 2 is written at offset 32
                // from the start of the buffer.
                IntPtr currentPointer = IntPtr.Add(nameValuePairHandle.AddrOfPinnedObject(), Marshal.SizeOf(typeof(NameValuePair)) * i);
                // A new struct is built for each pair, with only Name and Value copied. fDeleteOld
                // is false because the fresh buffer holds no earlier structures to release.
                Marshal.StructureToPtr(new NameValuePair { Name = nameValuePairs[i].Name, Value = nameValuePairs[i].Value }, currentPointer, false);
            }
            // Writes the caller's current handle into the slot, so the native side receives it as
            // input.
            Marshal.StructureToPtr(sessionHandle, sessionPointer, true);

            Int32 iReturn = UnsafeNativeMethods.CCMLaunchApplicationViaConnectionLeaseW(numberOfNameValuePair,
                                    nameValuePairHandle.AddrOfPinnedObject(), sessionPointer);
            if (iReturn != (Int32)HRESULT.S_OK)
            {
                //Release the memory
                nameValuePairHandle.Free();
                Marshal.FreeHGlobal(sessionPointer);
                return iReturn;
            }
            // The slot is read before FreeHGlobal releases it below.
            sessionHandle = Marshal.ReadInt64(sessionPointer);

            nameValuePairHandle.Free();
            Marshal.FreeHGlobal(sessionPointer);
            return (Int32)HRESULT.S_OK;
        }

        /// <summary>
        /// Both branches return the native status unchanged. The count and pointer come straight
        /// from native code, and this wrapper neither copies nor frees the array.
        /// </summary>
        public Int32 CCMEnumerateApplications(out UInt64 numberOfApplications, out IntPtr pICAApplications)
        {
            Int32 hr = UnsafeNativeMethods.CCMEnumerateApplications(out numberOfApplications,
                                                                        out pICAApplications);
            if (hr != (Int32)HRESULT.S_OK)
            {
                return hr;
            }
            return (Int32)HRESULT.S_OK;
        }
        /// <summary>
        /// Same pattern as CCMEnumerateApplications: the native status is returned as is, and the
        /// session array pointer is left to the caller.
        /// </summary>
        public Int32 CCMEnumerateSessions(out UInt64 numberOfSessions,
                                               out IntPtr pICASessions)
        {
            Int32 hr = UnsafeNativeMethods.CCMEnumerateSessions(out numberOfSessions,
                                                                    out pICASessions);
            if (hr != (Int32)HRESULT.S_OK)
            {
                return hr;
            }
            return (Int32)HRESULT.S_OK;
        }
        /// <summary>
        /// Both branches yield the native status unchanged; the 64-bit session ID is passed
        /// straight through.
        /// </summary>
        public Int32 CCMDisconnectSession(Int64 sessionID)
        {
            Int32 hr = UnsafeNativeMethods.CCMDisconnectSession(sessionID);
            if (hr != (Int32)HRESULT.S_OK)
            {
                return hr;
            }
            return (Int32)HRESULT.S_OK;
        }
        /// <summary>
        /// Takes a session ID, not an application ID, and passes it straight to the native
        /// CCMTerminateApplication; the status comes back unchanged.
        /// </summary>
        public Int32 CCMTerminateApplication(Int64 sessionID)
        {
            Int32 hr = UnsafeNativeMethods.CCMTerminateApplication(sessionID);
            if (hr != (Int32)HRESULT.S_OK)
            {
                return hr;
            }
            return (Int32)HRESULT.S_OK;
        }
        /// <summary>
        /// Returns the native status unchanged, like the other pass-through wrappers.
        /// </summary>
        public Int32 CCMLogoffSession(Int64 sessionID)
        {
            Int32 hr = UnsafeNativeMethods.CCMLogoffSession(sessionID);
            if (hr != (Int32)HRESULT.S_OK)
            {
                return hr;
            }
            return (Int32)HRESULT.S_OK;
        }

        /// <summary>
        /// Passes the session ID straight to the native connection lease terminate call and returns
        /// its status unchanged.
        /// </summary>
        public Int32 CCMTerminateConnectionLeaseSession(Int64 sessionId)
        {
            Int32 hr = UnsafeNativeMethods.CCMTerminateConnectionLeaseSession(sessionId);
            if (hr != (Int32)HRESULT.S_OK)
            {
                return hr;
            }
            return (Int32)HRESULT.S_OK;
        }
        #endregion
    }
}
