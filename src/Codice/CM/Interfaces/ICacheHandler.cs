/*
 * Declares a contract that fetches data for a batch of revisions from a named server and
 * repository, given arrays of revision ids, data types and segments, and returns one DataPacket.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface ICacheHandler
    {
        DataPacket GetObjectsData(
            string server,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments);
    }
}
