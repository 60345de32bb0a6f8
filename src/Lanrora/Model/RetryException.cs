using System;

namespace Lanrora.Model
{
    /// <summary>
    /// Thrown by a store that asks to be called again after retrySpan with retryKey.
    /// </summary>
    public class RetryException : Exception
    {
        public string retryKey;
        public TimeSpan retrySpan;
        public string retryReason;
    }
}
