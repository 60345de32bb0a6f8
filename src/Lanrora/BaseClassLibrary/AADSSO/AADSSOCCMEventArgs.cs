using System;

namespace Lanrora.BaseClassLibrary.AADSSO
{
    /// <summary>
    /// The host asks for Azure AD sign-on details for a session.
    /// </summary>
    public class AADSSOCCMEventArgs : EventArgs
    {
        public string deviceId;
        public int ccmSessionId;

        public AADSSOCCMEventArgs(string deviceId, int ccmSessionId)
        {
            this.deviceId = deviceId;
            this.ccmSessionId = ccmSessionId;
        }
    }
}
