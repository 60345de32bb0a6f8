using System;

namespace Lanrora.Model
{
    /// <summary>
    /// A store could not be reached or refused the request; ErrorId names the store's reason.
    /// </summary>
    public class CommsError : Exception
    {
        public CommsError(IProvider provider, string message) : base(message)
        {
            Provider = provider;
        }

        public IProvider Provider { get; }
        public string ErrorId { get; set; }
        public bool ShowAsCouldNotContactStore { get; set; }
    }
}
