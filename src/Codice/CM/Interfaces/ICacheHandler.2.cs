/*
 * Contract that fetches data for revisions of a repository on a named server and returns it as a
 * single DataPacket.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface ICacheHandler
    {
        #region Methods

        DataPacket GetObjectsData(string server, RepId repId, long[] revIds, EnumDataType[] types, ulong[] segments);

        #endregion
    }
}
