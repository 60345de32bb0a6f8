/*
 * Declares the native entry points of ReceiverShim.dll so managed code can launch ICA sessions,
 * end or count them, and set or read their attributes. Every call uses the cdecl convention and
 * passes strings as UTF-16 pointers. The methods share no managed state, so any required order
 * between them is kept by the native shim rather than here. Most calls take the SDK DLL path as
 * their first argument, and launches hand back the session id through an out or ref parameter.
 */
using Lanrora.LaunchUtils.CCM;
using System.Runtime.InteropServices;

namespace Lanrora.LaunchUtils
{
    /// <summary>
    /// Exported functions of the CCM Via App Receiver Shim.
    /// </summary>
    static class CCMViaAppReceiver
    {
        /// <summary>
        /// Returns an int status and writes the new session id through sessionId. clParams is
        /// marshalled as a bare pointer, so clParamCount must match the array length the native
        /// side may read. By default, leaseFallback crosses as a 4-byte BOOL.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMICALaunch(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath,
            [MarshalAs(UnmanagedType.LPWStr)]
            string icaFilePath,
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmdLine,
            [MarshalAs(UnmanagedType.LPWStr)]
            string url,
            [MarshalAs(UnmanagedType.LPWStr)]
            string trustedLauncherName,
            [MarshalAs(UnmanagedType.LPWStr)]
            string icaContents,
            [MarshalAs(UnmanagedType.LPWStr)]
            string transactionId,
            out int sessionId,
            [In] NameValuePair[] clParams,
            int clParamCount,
            bool leaseFallback);

        /// <summary>
        /// Mirrors a native struct field for field. Because the layout is sequential, reordering,
        /// adding or removing a field shifts every offset after it. Unlike CCMICALaunch, it carries
        /// icaOriginalContents and has no ICA file path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ICALaunchExParams
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ccmSDKDllPath;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string icaContents;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string icaOriginalContents;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string cmdLine;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string url;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string trustedLauncherName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string transactionId;
        }

        /// <summary>
        /// The struct is passed by reference, so the shim receives a pointer to it. Because
        /// sessionId is ref rather than out, the value the caller holds is marshalled in as well as
        /// read back.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMICALaunchEx(
            ref ICALaunchExParams icaLaunchExParams,
            ref int sessionId,
            [In] NameValuePair[] clParams,
            int clParamCount,
            bool leaseFallback);

        /// <summary>
        /// Unlike the other calls, it takes no SDK path and returns only an int status.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMExit();

        #region CCM session termination

        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMDisconnectAllSessions(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath);

        /// <summary>
        /// Limits the disconnect to one account, given as username and domain in separate UTF-16
        /// strings.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMDisconnectUserSessions(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath,
            [MarshalAs(UnmanagedType.LPWStr)]
            string username,
            [MarshalAs(UnmanagedType.LPWStr)]
            string domain);

        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMLogoffAllSessions(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath);

        /// <summary>
        /// Unlike the other calls, it returns an unsigned count rather than an int status.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CCMGetNumberOfActiveSessions(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath);

        #endregion

        /// <summary>
        /// Sets the Azure AD sign-on details on a session.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMSetSessionAttributes(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath,
            int sessionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string deviceId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string transactionId,
            [MarshalAs(UnmanagedType.LPWStr)]
            string accessToken,
            [MarshalAs(UnmanagedType.LPWStr)]
            string aadNonce);

        /// <summary>
        /// Gives back the session's attributes as two native arrays of count UTF-16 string
        /// pointers, names and values, owned by the shim.
        /// </summary>
        [DllImport("ReceiverShim.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CCMGetSessionAttributes(
            [MarshalAs(UnmanagedType.LPWStr)]
            string cmSdkDllPath,
            int sessionId,
            out int count,
            out IntPtr nameAttributes,
            out IntPtr valueAttributes);
    }
}
