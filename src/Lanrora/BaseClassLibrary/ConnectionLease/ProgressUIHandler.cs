/*
 * Keeps one caller-supplied lease resolution callback per launch box id in a process-wide
 * concurrent map, so code that learns how a lease launch resolved can find the callback and invoke
 * it. Register adds or replaces an entry, Contains and Get look one up without removing it, and
 * RaiseEvent passes the handler object itself as sender.
 */
using System;
using System.Collections.Concurrent;

namespace Lanrora.BaseClassLibrary.ConnectionLease
{
    /// <summary>
    /// The caller's handler for one launch progress box, found by launch box id.
    /// </summary>
    public class ProgressUIHandler
    {
        private static readonly ConcurrentDictionary<uint, ProgressUIHandler> handlers = new ConcurrentDictionary<uint, ProgressUIHandler>();
        private readonly EventHandler<CLResolutionEventArgs> handler;

        private ProgressUIHandler(EventHandler<CLResolutionEventArgs> handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Replaces any handler already registered for launchBoxId.
        /// </summary>
        public static void Register(uint launchBoxId, EventHandler<CLResolutionEventArgs> handler)
        {
            handlers[launchBoxId] = new ProgressUIHandler(handler);
        }

        public static bool Contains(uint launchBoxId)
        {
            return handlers.ContainsKey(launchBoxId);
        }

        public static ProgressUIHandler Get(uint launchBoxId)
        {
            // Get returns null for an unknown id, and nothing here ever removes an entry.
            handlers.TryGetValue(launchBoxId, out ProgressUIHandler progressUIHandler);
            return progressUIHandler;
        }

        public void RaiseEvent(CLResolutionEventArgs args)
        {
            handler(this, args);
        }
    }
}
