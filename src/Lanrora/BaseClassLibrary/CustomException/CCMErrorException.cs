using System;

namespace Lanrora.BaseClassLibrary.CustomException
{
    /// <summary>
    /// A launch the host refused; ErrorCode is the host's result.
    /// </summary>
    public class CCMErrorException : Exception
    {
        public CCMErrorException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
