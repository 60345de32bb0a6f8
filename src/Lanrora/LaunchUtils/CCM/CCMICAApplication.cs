using System.Runtime.InteropServices;

namespace Lanrora.LaunchUtils.CCM
{
    /// <summary>
    /// One running application as CCMEnumerateApplications and CCMGetApplicationInfo lay it out;
    /// field order sets the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CCMICAApplication
    {
        public int ApplicationID;
        public int SessionID;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FriendlyName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Title;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ClassName;
    }
}
