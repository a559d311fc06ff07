/*
 * Asks to install a server certificate, sent as the version byte, the certificate fields and an
 * AddToStore flag. The two static helpers define the certificate layout: seven strings, three
 * flags and two more strings. The read helper must list fields in exactly the order the write
 * helper does, because nothing on the wire names them.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.Certificates;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class InstallServerCertificateMessage : INetworkMessage
    {
        public byte Version = 1;

        public PlasticCertInfo CertificateInfo;

        public bool AddToStore;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializePlasticCertInfo(CertificateInfo, writer);

            writer.WriteBool(AddToStore);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            CertificateInfo = DeserializePlasticCertInfo(reader);

            AddToStore = reader.ReadBoolean();
        }

        /// <summary>
        /// Strings are written directly with no presence flag before them, unlike the optional
        /// strings in the other messages here.
        /// </summary>
        internal static void SerializePlasticCertInfo(
            PlasticCertInfo cert, PlasticBinaryWriter writer)
        {
            writer.WriteString(cert.Subject);
            writer.WriteString(cert.Issuer);
            writer.WriteString(cert.Format);
            writer.WriteString(cert.ExpirationDateString);
            writer.WriteString(cert.KeyAlgorithm);
            writer.WriteString(cert.CertHashString);
            writer.WriteString(cert.CalculatedMd5);
            // The three flags sit between CalculatedMd5 and Hostname on the wire.
            writer.WriteBool(cert.bAlreadyInstalledOnServer);
            writer.WriteBool(cert.NeedsUserCertValidation);
            writer.WriteBool(cert.NeedsUserHostValidation);
            writer.WriteString(cert.Hostname);
            writer.WriteString(cert.CertHostname);
        }

        /// <summary>
        /// Builds a new PlasticCertInfo and fills each field from the stream. Moving one line here
        /// without moving its twin in SerializePlasticCertInfo would shift every later field.
        /// </summary>
        internal static PlasticCertInfo DeserializePlasticCertInfo(
            PlasticBinaryReader reader)
        {
            PlasticCertInfo result = new PlasticCertInfo();

            result.Subject = reader.ReadString();
            result.Issuer = reader.ReadString();
            result.Format = reader.ReadString();
            result.ExpirationDateString = reader.ReadString();
            result.KeyAlgorithm = reader.ReadString();
            result.CertHashString = reader.ReadString();
            result.CalculatedMd5 = reader.ReadString();
            result.bAlreadyInstalledOnServer = reader.ReadBoolean();
            result.NeedsUserCertValidation = reader.ReadBoolean();
            result.NeedsUserHostValidation = reader.ReadBoolean();
            result.Hostname = reader.ReadString();
            result.CertHostname = reader.ReadString();
            return result;
        }
    }
}
