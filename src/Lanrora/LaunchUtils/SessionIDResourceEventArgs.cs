using Lanrora.Model;

namespace Lanrora.LaunchUtils
{
    /// <summary>
    /// A launched session and the resource it was launched for.
    /// </summary>
    public class SessionIDResourceEventArgs : SessionIDEventArgs
    {
        public IResource resource;
    }
}
