/*
 * Converts a SecureString back to an ordinary string by handing it to a NetworkCredential and
 * reading its Password property. A null input is returned as null.
 */
using System.Security;
using System.Net;
namespace Common.Util
{
    public static class SecureStringExtension
    {
        /// <summary>
        /// This extension converts a SecureString to a plain string.
        /// Note: In the code tests, you can use Should().Be because the SecureString will automatically be converted using ImplicitConversion.
        /// </summary>
        public static string? ToPlainString(this SecureString? secureStr)
        {
            if (secureStr == null) return null;
            return new NetworkCredential(string.Empty, secureStr).Password;
        }


    }
}
