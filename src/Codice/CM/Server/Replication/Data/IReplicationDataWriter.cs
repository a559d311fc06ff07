/*
 * Accepts a DataPacket of object data, the same type the replication reader returns.
 */
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Replication.Data
{
    public interface IReplicationDataWriter
    {
        void WriteObjectsData(DataPacket packet);
    }
}
