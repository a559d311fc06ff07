/*
 * Declares reading data for the given value ids and segments of one organization namespace into a
 * packet builder.
 */
using System.Collections.Generic;

using Codice.CM.Server;

namespace Codice.Accelerator.Data
{
    public interface IBlobQuery
    {
        void ReadDataForValues(
            uint orgId,
            uint namespaceId,
            List<uint> ids,
            List<ulong> segments,
            DataPacketBuilder packetBuilder);
    }
}
