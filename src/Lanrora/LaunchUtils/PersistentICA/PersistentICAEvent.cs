using Lanrora.LaunchUtils.PersistentICA;
using Lanrora.Model;
using Lanrora.Logger;
using Lanrora.LaunchUtils.CCM;
using LaunchUtils.Reconnection;
using LaunchUtils.Launcher;
using Lanrora.LaunchUtils.Reconnection;

namespace Lanrora.LaunchUtils.PersistentICA
{
    /// <summary>
    /// Tells a normal close apart from a crash, so the persistent session can react differently to
    /// each.
    /// </summary>
    public enum PersistentICAEvent
    {
        SessionClosed = 0,
        SessionCrashed
    }
}
