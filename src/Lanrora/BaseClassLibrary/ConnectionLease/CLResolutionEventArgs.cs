using System;

namespace Lanrora.BaseClassLibrary.ConnectionLease
{
    /// <summary>
    /// Whether a lease launch resolved, for the launch progress box.
    /// </summary>
    public class CLResolutionEventArgs : EventArgs
    {
        public enum CLResolutionState
        {
            Success,
            NotResolved
        }

        public CLResolutionState state;
    }
}
