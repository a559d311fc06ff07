// Stand-in for Novell.Directory.Ldap.LdapException (the Novell LDAP library is not served on
// NuGet): an LDAP result code with the server's message, built from the errors of
// System.DirectoryServices.Protocols.
using System;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        public const int SizeLimitExceeded = 4;
        public const int NoSuchObject = 32;
        public const int InvalidCredentials = 49;
        public const int ServerDown = 81;
        public const int ConnectError = 91;

        public LdapException(string message, int resultCode, string serverMessage)
            : this(message, resultCode, serverMessage, null)
        {
        }

        public LdapException(
            string message, int resultCode, string serverMessage, Exception rootException)
            : base(message, rootException)
        {
            ResultCode = resultCode;
            LdapErrorMessage = serverMessage ?? string.Empty;
        }

        public int ResultCode { get; }

        public string LdapErrorMessage { get; }
    }
}
