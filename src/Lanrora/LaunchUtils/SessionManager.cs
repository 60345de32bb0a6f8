/*
 * Relays host session events to subscribers through one process-wide instance. Listeners attach
 * with the Register methods and detach with the UnRegister ones. The host side calls the Notify
 * methods, which trace every event and raise the private events synchronously for two session
 * states. Application and sharing notices are only traced.
 */
using System;
using Lanrora.LaunchUtils.CCM;
using Lanrora.Logger;

namespace Lanrora.LaunchUtils
{
    /// <summary>
    /// Hands the host's session events on to the parts of the library that act on them.
    /// </summary>
    public class SessionManager
    {
        /// <summary>
        /// The private constructor and this static property give a single shared instance, so
        /// handlers registered anywhere receive every Notify call.
        /// </summary>
        public static SessionManager Instance { get; } = new SessionManager();

        private event EventHandler<SessionReconnectEventArgs> sessionReconnectRequested;
        private event EventHandler<int> finalSessionTerminate;

        private SessionManager()
        {
        }

        public void RegisterOnSessionReconnectRequested(EventHandler<SessionReconnectEventArgs> handler)
        {
            sessionReconnectRequested += handler;
        }

        public void UnRegisterOnSessionReconnectRequested(EventHandler<SessionReconnectEventArgs> handler)
        {
            sessionReconnectRequested -= handler;
        }

        public void RegisterOnFinalSessionTerminate(EventHandler<int> handler)
        {
            finalSessionTerminate += handler;
        }

        public void UnRegisterOnSessionFinalTerminateEvent(EventHandler<int> handler)
        {
            finalSessionTerminate -= handler;
        }

        /// <summary>
        /// BeginSessionReconnect raises the reconnect request and SessionFinalTerminate the final
        /// terminate; other states are only traced.
        /// </summary>
        public void NotifySessionStateChanged(int sessionId, CCMSessionStateEventID eventId)
        {
            Tracer.Launch.Trace($"Session state changed. SessionId: {sessionId}, Event: {eventId}");
            switch (eventId)
            {
                case CCMSessionStateEventID.CCMSessionStateEvent_BeginSessionReconnect:
                    // With no subscriber the null-conditional call does nothing and the event is
                    // only traced; the timestamp is taken in UTC at the moment of notification.
                    sessionReconnectRequested?.Invoke(this, new SessionReconnectEventArgs(sessionId, DateTime.UtcNow));
                    break;
                case CCMSessionStateEventID.CCMSessionStateEvent_SessionFinalTerminate:
                    // The event argument is the ended session id itself, not an EventArgs object.
                    finalSessionTerminate?.Invoke(this, sessionId);
                    break;
            }
        }

        public void NotifyApplicationStateChanged(int sessionId, CCMApplicationEventID eventId)
        {
            Tracer.Launch.Trace($"Application state changed. SessionId: {sessionId}, Event: {eventId}");
        }

        public void NotifySessionSharingEvent(string transactionId, int sessionId1, int sessionId2)
        {
            Tracer.Launch.Trace($"Session sharing. TransactionId: {transactionId}, SessionId1: {sessionId1}, SessionId2: {sessionId2}");
        }
    }
}
