using System.Runtime.InteropServices;

namespace Lanrora.LaunchUtils.CCM
{
    /// <summary>
    /// One running session as CCMEnumerateSessions lays it out; field order sets the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CCMICASession
    {
        public int SessionID;
        public int ConnectionID;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FriendlyName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ServerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string NonSeamlessAppTitle;
        public int HRes;
    }
}
