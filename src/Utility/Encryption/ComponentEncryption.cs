/*
 * Derives a component's password deterministically: the SHA-256 hash of the name's UTF-8 bytes,
 * written as 64 uppercase hex characters, so one name always gives the same password.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TrackIt.Utility.Common;

namespace TrackIt.Utility.Encryption
{
    public static class ComponentEncryption
    {
        public static string CreateComponentPassword(string componentName)
        {
            ValueUtility.AssertNotNullObject("componentName", componentName);

            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(componentName)));
        }
    }
}
