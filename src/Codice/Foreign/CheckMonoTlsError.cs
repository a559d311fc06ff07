using System;
using System.Net;
using System.Security.Authentication;

namespace Codice.Foreign
{
    /// <summary>
    /// The message shown when a connection to a git server fails: the exception's own message,
    /// plus a hint naming the server when the failure is in the TLS handshake or the server
    /// certificate, which the bare message hides.
    /// </summary>
    public static class CheckMonoTlsError
    {
        public static string GetMessageFromException(Exception ex, string url)
        {
            if (!IsTlsError(ex))
                return ex.Message;

            return string.Format(
                "{0} (the secure connection to '{1}' failed: check that its certificate is trusted by this machine)",
                ex.Message, url);
        }

        static bool IsTlsError(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is AuthenticationException)
                    return true;

                WebException webException = current as WebException;
                if (webException != null
                    && (webException.Status == WebExceptionStatus.SecureChannelFailure
                        || webException.Status == WebExceptionStatus.TrustFailure))
                    return true;
            }

            return false;
        }
    }
}
