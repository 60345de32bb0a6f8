namespace Lanrora.LaunchUtils
{
    public static class LaunchTriggers
    {
        /// <summary>
        /// Starts the SR/ACR reconnection manager, so it hears the host's reconnect requests.
        /// Called before every launch; only the first call registers.
        /// </summary>
        public static void RegisterEventHandlerToSessionManager()
        {
            Reconnection.ReconnectionManager.Instance.Initialize();
        }
    }
}
