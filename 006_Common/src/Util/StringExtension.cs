/*
 * Wraps a plain string in a SecureString using a NetworkCredential's SecurePassword property. A
 * null input gives null, not an empty SecureString.
 */
using System.Runtime.CompilerServices;
using System.Net;
using System.Security;

namespace Common.Util
{
    public static class StringExtension
    {
        public static SecureString? ToSecureString(this string? plainStr)
        {
            return plainStr == null ? null : new NetworkCredential("", plainStr).SecurePassword;
        }
    }
}
