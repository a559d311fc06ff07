using System;
using System.Runtime.Serialization;

using PlasticPipe.Certificates;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when the certificate the server presents is not trusted; it carries the
    /// certificate so the user can be asked about it.
    /// </summary>
    [Serializable]
    public class CmServerCertificateException : CmException
    {
        public CmServerCertificateException(
            PlasticCertInfo certificate, string authExceptionMessage)
            : base("SERVER_CERTIFICATE_NOT_TRUSTED", authExceptionMessage)
        {
            mCertificate = certificate;
            mAuthExceptionMessage = authExceptionMessage;
        }

        public CmServerCertificateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public PlasticCertInfo Certificate { get { return mCertificate; } }

        public string AuthExceptionMessage { get { return mAuthExceptionMessage; } }

        readonly PlasticCertInfo mCertificate;
        readonly string mAuthExceptionMessage;
    }
}
