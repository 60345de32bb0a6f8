/*
 * Event arguments that carry one session identifier, which stays zero unless set.
 */
using System;

namespace Lanrora.LaunchUtils
{
    public class SessionIDEventArgs : EventArgs
    {
        public int sessionId = 0;
    }
}
