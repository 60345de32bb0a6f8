/*
 * Binds a native client-management library through P/Invoke. The imported functions initialize and
 * uninitialize it, enumerate sessions and applications, and disconnect, log off or terminate them.
 * Others launch through a connection lease or subscribe managed callbacks to the library's events.
 * Each subscribe function takes a delegate plus an opaque context pointer, matching the IntPtr
 * that every callback type takes as its first parameter. The enums give names to the integer codes
 * that these callbacks and calls carry.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lanrora.LaunchUtils.CCM
{
    /// <summary>
    /// StdCall must agree with how the native side invokes the callback. In a 32-bit process a
    /// mismatch leaves the stack unbalanced after each call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMConnectionEventCallbackFP(IntPtr CCMConnectionEventContext, int CCMConnectionID, CCMClientEventID CCMEventID);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMSessionEventCallbackFP(IntPtr CCMSessionEventContext, int CCMSessionID, CCMSessionStateEventID CCMEventID);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMSessionErrorEventCallbackFP(IntPtr CCMSessionErrorEventContext, int CCMSessionID, int unknowInt, int CCMSessionErrorEventID, string CCMErrorMessage);

    /// <summary>
    /// ErrorId arrives as a plain int, so comparing it with the CCMCLClientError values below needs
    /// a cast.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMConnectionLeaseEventCallbackFP(IntPtr CCMConnectionEventContext, int CLSessionID, int CCMSessionID, string ResouceId, string CorrelationId, int launchBoxId, int ErrorId, CCMCLEventError CCMEventID);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMApplicationEventCallbackFP(IntPtr CCMApplicationEventContext, int CCMSessionID, int CCMApplicationID, CCMApplicationEventID CCMEventID);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMAzureADSSOnEventCallbackFP(IntPtr CCMAzureADSSOnEventContext, int CLSessionID, int CCMSessionID, CCMClientAADSSOEventID CCMAzureADSSOnEventID, int errorCode, string pAzureDeviceId);

    /// <summary>
    /// Unlike the other callbacks, CCMEventID is a plain int here, so it must be cast to compare it
    /// with CCMSessionSharingEventID.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CCMSessionSharingEventCallbackFP(IntPtr CCMSessionSharingEventContext, string TransactionId, int CCMSessionID1, int CCMSessionID2, int CCMEventID);

    /// <summary>
    /// Declares only a success value, 0. Any other code from the sharing callback has no name here.
    /// </summary>
    public enum CCMSessionSharingEventID : int
    {
        CCMSessionSharingEvent_Success = 0
    }

    /// <summary>
    /// Skips the runtime's code-access permission stack walk on each call into these imports, under
    /// the .NET Framework security model.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static class UnsafeNativeMethods
    {
        /// <summary>
        /// MarshalAs LPStr overrides CharSet.Auto, so the name is passed as an ANSI string.
        /// SetLastError lets the caller read Marshal.GetLastWin32Error right after the call. The
        /// int status is returned unchanged.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMInitialize([In, MarshalAs(UnmanagedType.LPStr)] string pwcConnectionName);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMUninitialize();

        /// <summary>
        /// Takes an element count and a pointer, the same pair that CCMEnumerateApplications hands
        /// back through its out parameters.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void CCMFreeICAApplication(int count, IntPtr pApplication);

        /// <summary>
        /// pParams is a raw pointer, so the caller builds and owns the parameter block. This export
        /// and the W-suffixed one below share the same managed signature.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMLaunchApplicationViaConnectionLease(int count, IntPtr pParams, IntPtr hSession);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMLaunchApplicationViaConnectionLeaseW(int count, IntPtr pParams, IntPtr hSession);


        /// <summary>
        /// The returned pointer refers to native memory. The marshaler does not free it, so
        /// releasing it is up to the caller.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMGetApplicationInfo(int hApplication, out IntPtr ppICAApplications);

        /// <summary>
        /// Native code keeps only a function pointer. The caller must hold a managed reference to
        /// the delegate for as long as callbacks may arrive, or the garbage collector can collect
        /// it and a later callback faults.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMSubscribeConnectionEvents([In] Delegate CCMConnectionEventCallbackFP, IntPtr pContext);
        
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMSubscribeSessionStateEvents([In] Delegate CCMSessionEventCallbackFP, IntPtr pContext);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMSubscribeSessionSharingEvents([In] Delegate CCMSessionSharingEventCallbackFP, IntPtr pContext);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMSubscribeApplicationEvents([In] Delegate CCMSubscribeApplicationEvents, IntPtr pContext);

        // connection lease events
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMSubscribeConnectionLeaseEvents([In] Delegate CCMSessionEventCallbackFP, IntPtr pContext);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMSubscribeAzureADSSOnEvents([In] Delegate azureADSSOnEventCallback, IntPtr pContext);

        /// <summary>
        /// Takes a 64-bit id, while the callbacks report session ids as int. Passing one of those
        /// widens implicitly.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMTerminateConnectionLeaseSession(Int64 hSessionId);

        /// <summary>
        /// The count comes back as ulong, but CCMFreeICAApplication takes an int count, so passing
        /// it on needs a narrowing cast.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMEnumerateApplications(out ulong numberOfApplications, out IntPtr pICAApplications);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMEnumerateSessions(out ulong numberOfSessions, out IntPtr pICASessions);

        /// <summary>
        /// Session and application ids here are long. Int ids from the callbacks widen without a
        /// cast.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMDisconnectSession(long sessionID);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMTerminateApplication(long applicationID);

        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMLogoffSession(long sessionID);



        /// <summary>
        /// hSession is an int here, whereas the lease launch takes an IntPtr session handle. pInfo
        /// is forced to ANSI by MarshalAs.
        /// </summary>
        [DllImport("CCMSDK.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int CCMInSessionReconnectNotifyError(int hSession, [MarshalAs(UnmanagedType.LPStr)] String pInfo);
    }

    /// <summary>
    /// Connect is 0 and Disconnect is 1; they arrive in the connection callback.
    /// </summary>
    public enum CCMClientEventID
    {
        CCMClientEvent_Connect = 0,
        CCMClientEvent_Disconnect
    }

    /// <summary>
    /// Only the first value is explicit, and the rest count up by one, so order fixes each value.
    /// Terminate is 5 and BeginSessionReconnect is 30. Inserting or reordering members shifts every
    /// later value and stops them matching the codes the callback delivers.
    /// </summary>
    public enum CCMSessionStateEventID
    {
        CCMSessionState_Connect = 0,
        CCMSessionState_Reconnect,
        CCMSessionState_Disconnect,
        CCMSessionState_LastSharedSessionDisconnect,
        CCMSessionState_SessionSharingForceLogoff,
        CCMSessionState_Terminate,
        CCMSessionStateEvent_ACRReconnected,
        CCMSessionStateEvent_ACRReconnectFailed,
        CCMSessionStateEvent_ACRReconnecting,
        CCMSessionStateEvent_CGPDisconnect,
        CCMSessionStateEvent_CGPReconnect,
        CCMSessionStateEvent_ConnectFailed,
        CCMSessionStateEvent_Connecting,
        CCMSessionStateEvent_Displayed,
        CCMSessionStateEvent_FullScreen,
        CCMSessionStateEvent_Initialized,
        CCMSessionStateEvent_InvalidLicense,
        CCMSessionStateEvent_LogOn,
        CCMSessionStateEvent_LogOnFailed,
        CCMSessionStateEvent_PublishedAppLaunchFailed,
        CCMSessionStateEvent_RefusedByEarlyAuthentication,
        CCMSessionStateEvent_ResolvingApp,
        CCMSessionStateEvent_SeamlessMode,
        CCMSessionStateEvent_UserCancelled,
        CCMSessionStateEvent_Created,
        CCMSessionStateEvent_Terminated,
        CCMSessionStateEvent_PublishedAppLaunched,
        CCMSessionStateEvent_Connected,
        CCMSessionStateEvent_TerminateRequestedByVDA,
        CCMSessionStateEvent_SessionFinalTerminate,
        CCMSessionStateEvent_BeginSessionReconnect
    }

    /// <summary>
    /// Invalid is -1 and LeaseLaunchFailed is 0. The rest count up, so VSR_ALLOW is 2 and
    /// TelemetryLaunch_Failed is 10.
    /// </summary>
    public enum CCMCLEventError
    {
        CCM_ConnectionLeaseEvent_Invalid = -1,
        CCM_ConnectionLeaseEvent_LeaseLaunchFailed = 0,
        CCM_ConnectionLeaseEvent_LeaseLaunch_MissingParameter,
        CCM_ConnectionLeaseEvent_VSR_ALLOW,
        CCM_ConnectionLeaseEvent_VSR_ALLOWTARGET,
        CCM_ConnectionLeaseEvent_VSR_DENY,
        CCM_ConnectionLeaseEvent_VSR_SOFTDENY,
        CCM_ConnectionLeaseEvent_VSR_REDIRECTTARGET,
        CCM_ConnectionLeaseEvent_VSR_RETRYREQUIRED,
        CCM_ConnectionLeaseEvent_Cancel,
        CCM_ConnectionLeaseEvent_TelemetryLaunch_Succeeded,
        CCM_ConnectionLeaseEvent_TelemetryLaunch_Failed,
        
    }
    /// <summary>
    /// Invalid is -1, so the next member takes 0. LaunchSuccess is 0 and DeviceId is 6.
    /// </summary>
    public enum CCMClientAADSSOEventID
    {
        CCMAzureADEvent_Invalid = -1, // This is a undefined/invalid event
        CCMAzureADEvent_LaunchSuccess, // AAD SSOn successfully launched
        CCMAzureADEvent_LaunchFailed, // AAD SSOn launch failure
        CCMAzureADEvent_ReadyForAADSSOnInfo, // Callback to get SSOn info
        CCMAzureADEvent_HostSSOnSupported, // host does support ssOn
        CCMAzureADEvent_HostSSOnUnsupported, // host does not support ssOn
        CCMAzureADEvent_Error, // indicates we encountered an error with SSOn
        CCMAzureADEvent_DeviceId,
    }

    /// <summary>
    /// Every value is explicit and contiguous from 3000 to 3027, so reordering members does not
    /// change any code.
    /// </summary>
    public enum CCMCLClientError
    {
        CLIENT_ERROR_NO_LEASEFILE_PRESENT = 3000,
        CLIENT_ERROR_LEASEFILE_VERSION_MISMATCH = 3001,
        CLIENT_ERROR_COULD_NOT_READ_LEASEFILE = 3002,
        CLIENT_ERROR_NO_ZONEFOUND = 3003,
        CLIENT_ERROR_CONNECTIONDETAIL_MISSING = 3004,
        CLIENT_ERROR_ICAFILE_EMPTY = 3005,
        CLIENT_ERROR_CONNECTIONLEASE_EXPIRED = 3006,
        CLIENT_ERROR_CONNECTIONLEASE_INVALID = 3007,
        CLIENT_ERROR_NO_VSR = 3008,
        CLIENT_ERROR_VSR_INVALID = 3009,
        CLIENT_ERROR_PARAMETER_MISSING = 3010,
        CLIENT_ERROR_CLIENT_SIGNATURE_NOTFOUND = 3011,
        CLIENT_ERROR_CLISPUBKEYFILE_NOTFOUND = 3012,
        CLIENT_ERROR_PUBKEYFILE_EMPTY = 3013,
        CLIENT_ERROR_CLIS_SIGNATURE_NOTFOUND = 3014,
        CLIENT_ERROR_ROTPUBKEYFILE_NOTFOUND = 3015,
        CLIENT_ERROR_CLIS_SIGNATUREVALIDATION_FAILED = 3016,
        CLIENT_ERROR_ROT_SIGNATUREVALIDATION_FAILED = 3017,
        CLIENT_ERROR_SIGNATUREVALIDATION_FAILED = 3018,
        CLIENT_ERROR_DECRYPTION_FAILED = 3019,
        CLIENT_ERROR_LEASEVALIDATION_FAILED = 3020,
        CLIENT_ERROR_RUNOUTOF_HOST_INALLZONE = 3021,
        CLIENT_ERROR_VSR_DENY_FOR_OTHER_REASON = 3022,
        CLIENT_ERROR_ENDPOINT_TIMEOUT = 3023,
        CLIENT_ERROR_USER_CANCELED_LEASE_LAUNCH = 3024,
        CLIENT_ERROR_RETRY_COUNT_EXCEEDED = 3025,
        CLIENT_ERROR_CLXMTP_LAUNCH_DISALLOWED = 3026,
        CLIENT_ERROR_VSR_STATUS_TYPE_UNHANDLED = 3027,
    }

    /// <summary>
    /// Values run 0 through 3 in declaration order, matching the event id delivered to the
    /// application callback.
    /// </summary>
    public enum CCMApplicationEventID
    {
        CCMApplicationEvent_Launch = 0,
        CCMApplicationEvent_Terminate,
        CCMApplicationEvent_TitleChanged,
        CCMApplicationEvent_IconChanged
    }
}
