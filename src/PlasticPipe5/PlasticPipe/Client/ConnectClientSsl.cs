/*
 * Wraps a stream in client-side TLS against the given host and returns it buffered. Certificate
 * decisions go to an SslCertificateValidator created for each call, and every authentication
 * failure is logged at debug level and rethrown to the caller.
 */
using System;
using System.IO;
using System.Net.Security;

using PlasticPipe5.PlasticPipe.Certificates;

using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.PlasticPipe.Client
{
    internal static class ConnectClientSsl
    {
        static ILog mLog = LogManager.GetLogger("ConnectClientSsl");

        //http://msdn.microsoft.com/es-es/library/dd633847%28v=exchg.80%29.aspx

        internal static Stream Connect(Stream stream, string connectionHostname, bool leaveStreamOpen)
        {
            SslCertificateValidator pilulitas = new SslCertificateValidator(connectionHostname);

            SslStream secureIn = new SslStream(
                stream,
                leaveStreamOpen,
                new RemoteCertificateValidationCallback(pilulitas.CertificateValidation));

            try
            {
                // The same connectionHostname was given to the validator, so name checks compare
                // the certificate against the host the caller connected to.
                secureIn.AuthenticateAsClient(connectionHostname);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Connect exception: {0}. Message: {1}", ex.GetType(), ex.Message);

                if (!(ex is System.Security.Authentication.AuthenticationException) &&
                    !(ex is IOException))
                    throw;

                if (CertificateUi.IsInitialized)
                    throw;

                PlasticCertInfo certInfo = pilulitas.GetNotValidatedCertInfo();

                if (certInfo == null)
                    throw;

                 throw;
            }

            // The buffer wraps the authenticated SslStream; with leaveStreamOpen false, closing
            // the SslStream also closes the inner stream.
            return new System.IO.BufferedStream(secureIn);
        }
    }
}
