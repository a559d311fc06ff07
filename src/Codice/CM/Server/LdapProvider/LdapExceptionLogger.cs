/*
 * Writes one error log line for a failure, prefixed with an optional description and, for an
 * LdapException, extended with the result code, the server message and the inner exception
 * message; the stack trace goes to debug only.
 */
using System;

using Novell.Directory.Ldap;

using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal static class LdapExceptionLogger
    {
        internal static void LogError(Exception ex, string description = null)
        {
            // With description "Connect host" and message "timed out", the text becomes "Connect
            // host. timed out"; a null or empty description leaves just the message.
            string descriptionError = string.IsNullOrEmpty(description) ?
                ex.Message :
                string.Format("{0}. {1}", description, ex.Message);

            LdapException ldapException = ex as LdapException;
            if (ldapException != null)
            {
                descriptionError += string.Format(
                    ". Code:{0}. Server message:'{1}'. Root error:'{2}'.",
                    ldapException.ResultCode,
                    ldapException.LdapErrorMessage,
                    ldapException.InnerException == null ? string.Empty : ldapException.InnerException.Message);
            }

            mLog.ErrorFormat("Error: {0}", descriptionError);
            mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
