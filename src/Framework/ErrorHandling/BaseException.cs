using System;

namespace TrackIt.Framework.ErrorHandling
{
    public enum ErrorCode
    {
        ComponentInitializationError
    }

    /// <summary>
    /// Base of every exception the program raises on purpose; callers pass these through unchanged.
    /// </summary>
    public class BaseException : Exception
    {
        public BaseException(string message, Exception innerException, ErrorCode? errorCode = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode? ErrorCode { get; }
    }
}
