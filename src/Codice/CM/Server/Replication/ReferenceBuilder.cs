/*
 * Turns a pushed object reference into a DataObjectBase tied to one replication log entry, keeping
 * the source GUID and either the given object id or a newly allocated one.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal class ReferenceBuilder
    {
        internal ReferenceBuilder(uint orgId, RepId repId, long replicationLogEntryId)
        {
            mOrgId = orgId;
            mRepId = repId;
            mReplicationLogEntryId = replicationLogEntryId;
        }

        internal DataObjectBase CreateReference(ReplicatedObjectInfoPusher reference)
        {
            DataObjectBase dataObject = new DataObjectBase();

            dataObject.FIdReplicationLog = mReplicationLogEntryId;
            dataObject.GUID = reference.GUID;

            // An ObjectId of -1 reserves the next repository object id for the bulk operation; any
            // other value, including -2, is copied unchanged.
            dataObject.ObjId = reference.ObjectId == -1
                ? DataQueryFactory.Get().GetNextRepositoryObjectIdForBulkOperation(mOrgId, mRepId)
                : reference.ObjectId;

            return dataObject;
        }

        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly long mReplicationLogEntryId;
    }
}
