/*
 * Per-session data kept by ReconnectionManager: the session id, the resource to relaunch, CL
 * arguments and a UTC creation time.
 */
using Lanrora.Model;
using System;
using System.Collections.Generic;

namespace LaunchUtils.Reconnection
{
    /// <summary>
    /// Holds session context information for device application reconnection
    /// </summary>
    public class SessionReconnectContext
    {
        public int SessionId { get; set; }
        public IResource Resource { get; set; }
        public DateTime SessionStartTime { get; private set; }
        public Dictionary<string, string> CLArguments { get; set; } = new Dictionary<string, string>();

        public SessionReconnectContext()
        {
            // Set only at construction, so a context rebuilt for a new session id gets a fresh
            // start time.
            SessionStartTime = DateTime.UtcNow;
        }
    }
}
