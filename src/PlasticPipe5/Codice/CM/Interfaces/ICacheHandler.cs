using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// The cache operations allow developers to retrieve info about the saved
    /// data that is not sent usually (for example some temporal cache storage)
    /// </summary>
    public interface ICacheHandler
    {
        /// <summary>
        /// Each revision id pairs with the data type and segment at the same index.
        /// </summary>
        DataPacket GetObjectsData(RepositoryInfo repInfo,
            LongArray revIds, EnumDataType[] types, ULongArray segments);
    }
}
