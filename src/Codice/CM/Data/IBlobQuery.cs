/*
 * Reads stored data for repository objects, scoped by organization and repository.
 * ReadDataForObjects pushes the requested data into a DataPacketBuilder, while GetDataForObjects
 * returns it as a list. Other calls check for directory children, find revisions that have data,
 * find existing file segments and report missing changeset revision data.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IBlobQuery
    {
        void ReadDataForObjects(
            uint orgId, RepId repId, IList<DataRequest> request, DataPacketBuilder packetBuilder, SEID user);

        IList<ObjectDataInfo> GetDataForObjects(uint orgId, RepId repId, IList<DataRequest> request, SEID user);

        bool ExistsDirectoryChildren(uint orgId, RepId repId, long objId);

        List<long> GetRevisionIdsWithData(
            uint orgId, RepId repId, ICollection<long> revIdsToCheck);

        HashSet<DataObjIdPlusSegment> GetExistingFileData(
            uint orgId,
            RepId repId,
            IList<long> revIds,
            IList<ulong> segments);

        bool IsAnyChangesetRevisionDataMissing(
            uint orgId, RepId repId, long csetId, List<RevisionInfo> revs);
    }
}
