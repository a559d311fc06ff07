/*
 * Wraps an already connected stream in TLS as a client, validating the server certificate through
 * SslCertificateValidator for the given host name. On an authentication or I/O failure while no
 * certificate UI is initialized, the failure becomes a CmServerCertificateException carrying the
 * certificate the validator did not accept, so callers can show it. Every other case rethrows the
 * original exception with its stack.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticPipe.Certificates;

namespace PlasticPipe.Client
{
    internal static class ConnectClientSsl
    {
        internal static Stream Connect(
            Stream stream,
            string connectionHostname,
            bool leaveStreamOpen,
            bool bCheckCertificateRevocation)
        {
            SslCertificateValidator validator =
                new SslCertificateValidator(connectionHostname);

            SslStream sslStream = new SslStream(
                stream, 
                leaveStreamOpen, 
                validator.CertificateValidation);

            try
            {
                // Sends no client certificates; the last argument turns certificate revocation
                // checking on or off.
                sslStream.AuthenticateAsClient(
                    connectionHostname,
                    null,
                    EnableSslProtocols.All,
                    bCheckCertificateRevocation);

                mLog.DebugFormat(
                    "Negotiated SSL connection using protocol {0}", 
                    sslStream.SslProtocol);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Connect exception: {0}. Message: {1}",
                    ex.GetType(), ex.Message);

                if (!(ex is AuthenticationException ||
                    ex is IOException))
                    throw;

                if (CertificateUi.IsInitialized)
                    throw;

                PlasticCertInfo certInfo = validator.GetNotValidatedCertInfo();

                // Without certificate details there is nothing to show, so the original exception
                // is kept.
                if (certInfo == null)
                    throw;

                throw new CmServerCertificateException(certInfo, ex.Message);
            }

            return sslStream;
        }

        static ILog mLog = LogManager.GetLogger("ConnectClientSsl");
    }
}
