using System;

namespace Lanrora.BaseClassLibrary.ConnectionLease
{
    /// <summary>
    /// What the caller should do after a connection lease event, with the host's error code.
    /// </summary>
    public class LaunchTypeEventArgs : EventArgs
    {
        public enum LaunchTypeEvent
        {
            launchIca,
            launchWorkSpcaeReconnect,
            TelemetryLaunchSucceeded,
            TelemetryLaunchFailed
        }

        public LaunchTypeEvent launchType;
        public string errorCode;
    }
}
