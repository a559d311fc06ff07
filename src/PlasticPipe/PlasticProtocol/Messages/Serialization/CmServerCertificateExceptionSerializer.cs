/*
 * Writes a CmServerCertificateException as its authentication message followed by certificate info
 * in the layout of InstallServerCertificateMessage. Deserialize reads the two back in that same
 * order to build a new exception, so both sides must keep this order or the certificate data is
 * misread.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.Certificates;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class CmServerCertificateExceptionSerializer
    {
        internal static void Serialize(
            CmServerCertificateException e,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(e.AuthExceptionMessage);

            InstallServerCertificateMessage.SerializePlasticCertInfo(e.Certificate, writer);
        }

        internal static CmServerCertificateException Deserialize(
            PlasticBinaryReader reader)
        {
            string exceptionMessage = reader.ReadString();

            PlasticCertInfo certInfo = InstallServerCertificateMessage.
                DeserializePlasticCertInfo(reader);

            return new CmServerCertificateException(certInfo, exceptionMessage);
        }
    }
}
