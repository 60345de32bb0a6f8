/*
 * Copies the session id, friendly name and, for sessions only, the server name out of an
 * enumerated session or application record. It logs further fields that it does not keep.
 */
namespace Lanrora.LaunchUtils.CCM
{
    public class EnumeratedResource
    {
        public EnumeratedResource(CCMICASession icaSession) {
            this.SessionId = icaSession.SessionID;
            this.FriendlyName = icaSession.FriendlyName;
            this.ServerName = icaSession.ServerName;
            Logger.Tracer.PersistentICA.Trace($"EnumeratedSession: {icaSession.FriendlyName}, {icaSession.ConnectionID}, {icaSession.NonSeamlessAppTitle}, {icaSession.HRes}");
        }
        
        /// <summary>
        /// ServerName is left null here.
        /// </summary>
        public EnumeratedResource(CCMICAApplication icaApp) {
            this.SessionId = icaApp.SessionID;
            this.FriendlyName = icaApp.FriendlyName;
            Logger.Tracer.PersistentICA.Trace($"EnumeratedApp: {icaApp.FriendlyName}, {icaApp.ApplicationID}, {icaApp.ClassName}, {icaApp.Title}");
        }
        
        public int SessionId { get; set; }
        public string FriendlyName { get; set; }
        public string ServerName { get; set; }

        /// <summary>
        /// With a null ServerName the text ends in "Server: " with nothing after it, for example
        /// "SessionId: 3, FriendlyName: Notepad, Server: ".
        /// </summary>
        public override string ToString() => $"SessionId: {this.SessionId}, FriendlyName: {this.FriendlyName}, Server: {this.ServerName}";
    }
}
