/*
 * Reports whether an exception means bad credentials: it is true for either of two exception types
 * or for the INVALID_CREDENTIALS key. A null argument throws.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CredentialsExceptionChecker
    {
        public static bool IsCredentialsException(CmException ex)
        {
            return ex is CmInvalidPasswordException ||
                   ex is CmUserUnknownException ||
                   ex.KeyMessage == "INVALID_CREDENTIALS";
        }
    }
}
