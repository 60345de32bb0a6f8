namespace Shared
{
    /// <summary>
    /// A reconnect request for a web-launched (hybrid) session.
    /// </summary>
    public class AcrSrReconnectIpcMessage
    {
        public int SessionId { get; set; }
        public string ResourceId { get; set; }
        public string StoreUrl { get; set; }
        public string GatewayUrl { get; set; }
    }
}
