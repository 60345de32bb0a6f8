/*
 * Two events, SessionClosed as 0 and SessionCrashed as 1.
 */
namespace Lanrora.LaunchUtils.PersistentICA
{
    public enum PersistentICAEvent
    {
        SessionClosed = 0,
        SessionCrashed
    }
}
