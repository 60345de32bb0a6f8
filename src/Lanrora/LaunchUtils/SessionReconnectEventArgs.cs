using System;

namespace Lanrora.LaunchUtils
{
    /// <summary>
    /// Session Reconnect Event Args
    /// </summary>
    public class SessionReconnectEventArgs : EventArgs
    {
        /// <summary>
        /// Session ID
        /// </summary>
        public int SessionId { get; }
        
        /// <summary>
        /// Reconnect request time
        /// </summary>
        public DateTime ReconnectRequestTime { get; }
        
        /// <summary>
        /// Reconnect context
        /// </summary>
        public string Context { get; set; }

        /// <summary>
        /// Context defaults to an empty string. The reconnect path reads only SessionId.
        /// </summary>
        public SessionReconnectEventArgs(int sessionId, DateTime reconnectRequestTime, string context = "")
        {
            SessionId = sessionId;
            ReconnectRequestTime = reconnectRequestTime;
            Context = context;
        }
    }
}
