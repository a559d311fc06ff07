/*
 * Sends a CmOrganizationMigratedException as its organization string alone, and rebuilds the
 * exception from that one string on read, so no other exception state crosses the wire.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class CmOrganizationMigratedExceptionSerializer
    {
        internal static void Serialize(
            CmOrganizationMigratedException e,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(e.Organization);
        }

        internal static CmOrganizationMigratedException Deserialize(
            PlasticBinaryReader reader)
        {
            string organization = reader.ReadString();

            return new CmOrganizationMigratedException(
                organization);
        }
    }
}
