/*
 * Identifies the user a call runs for and the securable operations it may perform. It also defines
 * the component name and password pair, and the exception raised when no credentials are in
 * context. Granted operations are copied into a set when the credentials are built. IsGranted is
 * an exact, case-sensitive lookup in that set.
 */
using System.Collections.Generic;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Credential
{
    /// <summary>
    /// Who a call runs for: the user and the securable operations granted to it by whoever
    /// created the credentials.
    /// </summary>
    public class SecurityCredentials
    {
        private readonly HashSet<string> _grantedOperations;

        public SecurityCredentials(int userId, string fullName, params string[] grantedOperations)
        {
            // The params array is null only when a caller passes null explicitly, and that is
            // rejected. Passing no operations gives credentials with no grants.
            ValueUtility.AssertNotNullObject("grantedOperations", grantedOperations);

            UserId = userId;
            FullName = fullName;
            // Copying into a new set means later changes to the caller's array do not change the
            // grants, and duplicates collapse into one entry.
            _grantedOperations = new HashSet<string>(grantedOperations);
        }

        public int UserId { get; }

        public string FullName { get; }

        public bool IsGranted(string securableOperation)
        {
            // Uses the set's default ordinal comparer, so "Edit" and "edit" are different
            // operations.
            return _grantedOperations.Contains(securableOperation);
        }
    }

    public class ComponentName
    {
        public ComponentName(string name, string password)
        {
            Name = name;
            Password = password;
        }

        public string Name { get; }

        public string Password { get; }
    }

    public enum CredentialsErrorCode
    {
        NoCredentialsInContext
    }

    public class CredentialsNotInContextException : BaseException
    {
        public CredentialsNotInContextException(CredentialsErrorCode errorCode)
            : base(errorCode.ToString(), null)
        {
            CredentialsErrorCode = errorCode;
        }

        public CredentialsErrorCode CredentialsErrorCode { get; }
    }
}
