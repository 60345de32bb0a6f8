using System;
using System.Collections.Concurrent;

namespace Lanrora.BaseClassLibrary.AADSSO
{
    /// <summary>
    /// The caller's Azure AD sign-on handler for one launched session, found by CCM session id
    /// and used once.
    /// </summary>
    public class CcmLaunchHandler
    {
        private static readonly ConcurrentDictionary<int, CcmLaunchHandler> handlers = new ConcurrentDictionary<int, CcmLaunchHandler>();
        private readonly EventHandler handler;

        private CcmLaunchHandler(EventHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Replaces any handler already registered for ccmSessionId.
        /// </summary>
        public static void Register(int ccmSessionId, EventHandler handler)
        {
            handlers[ccmSessionId] = new CcmLaunchHandler(handler);
        }

        public static CcmLaunchHandler PopCcmLaunchHandler(int ccmSessionId)
        {
            handlers.TryRemove(ccmSessionId, out CcmLaunchHandler ccmLaunchHandler);
            return ccmLaunchHandler;
        }

        public void RaiseEvent(EventArgs args)
        {
            handler(this, args);
        }
    }
}
