using System;
using System.IO;
using System.Security.Authentication;

using PlasticPipe.Client;

namespace PlasticPipe.PlasticProtocol.Client
{
    /// <summary>
    /// Client side of the TLS handshake on a connection's stream, either at connection start
    /// (an SSL port) or when the server asks to switch to SSL during negotiation.
    /// </summary>
    public static class StartSsl
    {
        /// <summary>
        /// The handshake failed at the transport level, so another way of starting SSL may still
        /// work. A rejected certificate is not turned into this exception.
        /// </summary>
        public class StartSslException : Exception
        {
            public StartSslException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        public static Stream Start(
            PlasticServer server, Stream stream, bool bCheckCertificateRevocation)
        {
            try
            {
                return ConnectClientSsl.Connect(
                    stream, server.Host, false, bCheckCertificateRevocation);
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is AuthenticationException))
                    throw;

                throw new StartSslException(string.Format(
                    "Can't start SSL with {0}: {1}", server.OriginalUrl, ex.Message), ex);
            }
        }
    }
}
