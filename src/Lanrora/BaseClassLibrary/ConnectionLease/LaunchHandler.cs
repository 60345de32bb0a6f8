using System;
using System.Collections.Concurrent;

namespace Lanrora.BaseClassLibrary.ConnectionLease
{
    /// <summary>
    /// The caller's handler for the lease launch of one resource, found by resource id.
    /// </summary>
    public class LaunchHandler
    {
        private static readonly ConcurrentDictionary<string, LaunchHandler> handlers = new ConcurrentDictionary<string, LaunchHandler>();
        private readonly EventHandler<LaunchTypeEventArgs> handler;

        private LaunchHandler(EventHandler<LaunchTypeEventArgs> handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Replaces any handler already registered for resourceId.
        /// </summary>
        public static void Register(string resourceId, EventHandler<LaunchTypeEventArgs> handler)
        {
            handlers[resourceId] = new LaunchHandler(handler);
        }

        public static LaunchHandler GetLaunchHandler(string resourceId)
        {
            handlers.TryGetValue(resourceId, out LaunchHandler launchHandler);
            return launchHandler;
        }

        public void RaiseEvent(LaunchTypeEventArgs args)
        {
            handler(this, args);
        }
    }
}
