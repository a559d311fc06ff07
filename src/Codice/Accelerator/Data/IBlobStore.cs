/*
 * Declares inserting a data packet into an organization namespace and removing stored data for a
 * list of value ids.
 */
using System.Collections.Generic;
using Codice.CM.Common.Serialization;

namespace Codice.Accelerator.Data
{
    public interface IBlobStore
    {
        void InsertDataPacket(
            uint orgId,
            uint namespaceId,
            DataPacket packet);

        void RemoveValuesData(
            uint orgId,
            uint namespaceId,
            List<uint> ids);
    }
}
