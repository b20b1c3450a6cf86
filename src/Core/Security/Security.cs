/*
 * Authenticates components and checks user permissions. Authenticate accepts a component only when
 * its password equals the hex SHA-256 text that ComponentEncryption derives from its name. It then
 * issues credentials built from 0 and that name. UserSecurity throws SecurityViolationException
 * when the credentials are not granted a named operation.
 */
using System;
using TrackIt.Core.Credential;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using TrackIt.Utility.Encryption;

namespace TrackIt.Core.Security
{
    public static class SecurityFactory
    {
        public static Security GetInstance()
        {
            return new Security();
        }
    }

    public class Security : IDisposable
    {
        /// <summary>
        /// A component proves its name with the password derived from that name.
        /// </summary>
        public SecurityCredentials Authenticate(ComponentName componentName)
        {
            ValueUtility.AssertNotNullObject("componentName", componentName);

            // This is an exact string comparison, so the password must be the uppercase hex text
            // exactly as CreateComponentPassword returns it.
            if (componentName.Password != ComponentEncryption.CreateComponentPassword(componentName.Name))
            {
                throw new SecurityViolationException("Component '" + componentName.Name + "' failed to authenticate.");
            }
            // Component credentials are built from 0 and the component's name.
            return new SecurityCredentials(0, componentName.Name);
        }

        public void Dispose()
        {
        }
    }

    public static class UserSecurity
    {
        public static void AssertSecurableOperation(SecurityCredentials credentials, string securableOperation)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);

            // IsGranted makes the decision; on refusal, the message names the user id and the
            // operation.
            if (!credentials.IsGranted(securableOperation))
            {
                throw new SecurityViolationException("User " + credentials.UserId + " may not perform " + securableOperation + ".");
            }
        }
    }

    public static class ChangeManagementSecurableOperations
    {
        /// <summary>
        /// Operation names are module-qualified strings passed to AssertSecurableOperation.
        /// </summary>
        public const string ReassignDecisionReviewer = "ChangeManagement.ReassignDecisionReviewer";
    }

    public class SecurityViolationException : BaseException
    {
        public SecurityViolationException(string message)
            : base(message, null)
        {
        }
    }
}
