using System;
using System.Collections.Generic;
using Lanrora.Model; // Required for IResource

namespace Lanrora.LaunchUtils.Launcher
{
    /// <summary>
    /// Class to store context information required for session reconnection
    /// </summary>
    public class SessionReconnectContext
    {
        /// <summary>
        /// Session ID
        /// </summary>
        public int SessionId { get; set; }

        /// <summary>
        /// Original transaction ID
        /// </summary>
        public string TransactionId { get; set; }  

        /// <summary>
        /// Original ICA file contents
        /// </summary>
        public string OriginalIcaContents { get; set; }

        /// <summary>
        /// Launch URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Resource information
        /// </summary>
        public IResource Resource { get; set; }

        /// <summary>
        /// Session start time
        /// </summary>
        public DateTime SessionStartTime { get; set; }

        /// <summary>
        /// Generated ICA file path
        /// </summary>
        public string IcaFilePath { get; set; }

        /// <summary>
        /// Command line arguments
        /// </summary>
        public Dictionary<string, string> CLArguments { get; set; }

        /// <summary>
        /// Full command line (for fallback)
        /// </summary>
        public string CmdLine { get; set; }

        /// <summary>
        /// Constructor - Default initialization
        /// </summary>
        public SessionReconnectContext()
        {
            // Starts non-null so callers can copy into it without a null check.
            CLArguments = new Dictionary<string, string>();
            // Recorded in UTC, matching the time set after a reconnect.
            SessionStartTime = DateTime.UtcNow;
        }
    }
}
