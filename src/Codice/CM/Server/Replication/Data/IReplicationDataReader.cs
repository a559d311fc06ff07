/*
 * Reads replication data as packets, either one segment of one revision or the data for a list of
 * revisions.
 */
using Codice.CM.Common.Serialization;
using System.Collections.Generic;

namespace Codice.CM.Server.Replication.Data
{
    public interface IReplicationDataReader
    {
        DataPacket GetObjectData(long revId, ulong segment);
        DataPacket GetObjectsData(List<long> revIds);
    }
}
