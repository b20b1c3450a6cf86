/*
 * Defines the change-management exceptions on top of BaseException: a failure is described either
 * by a framework ErrorCode given to the base constructor or by a ChangeManagementErrorCode kept on
 * the exception itself.
 */
using System;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Business.ChangeManagement
{
    public enum ChangeManagementErrorCode
    {
        PolicyReviewersCountError,
        GlobalPolicyNotAllowedError
    }

    public class ChangeManagementException : BaseException
    {
        /// <summary>
        /// innerException.Message is read before the base constructor runs, so a null inner
        /// exception throws NullReferenceException here; the two not-found subclasses go through
        /// this constructor.
        /// </summary>
        public ChangeManagementException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }

        public ChangeManagementException(ErrorCode errorCode, string message)
            : this(null, errorCode, message)
        {
        }

        public ChangeManagementException(Exception innerException, ErrorCode errorCode, string message)
            : base(errorCode + ": " + message, innerException, errorCode)
        {
        }

        public ChangeManagementException(ChangeManagementErrorCode changeManagementErrorCode)
            : base(changeManagementErrorCode.ToString(), null)
        {
            ChangeManagementErrorCode = changeManagementErrorCode;
        }

        /// <summary>
        /// Set only by the constructor taking a ChangeManagementErrorCode, whose message is the
        /// enum member's name; null for all others.
        /// </summary>
        public ChangeManagementErrorCode? ChangeManagementErrorCode { get; }
    }

    public class RequestForChangeNotFoundException : ChangeManagementException
    {
        public RequestForChangeNotFoundException(Exception innerException)
            : base(innerException)
        {
        }
    }

    public class DecisionNotFoundException : ChangeManagementException
    {
        public DecisionNotFoundException(Exception innerException)
            : base(innerException)
        {
        }
    }
}
