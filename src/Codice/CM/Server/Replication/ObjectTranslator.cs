/*
 * Keeps, for each source object id in a replication package, the info describing its counterpart
 * in the destination repository. Entries are registered with Add. ReconcileObjectIds then resolves
 * all their GUIDs against the destination in one query and records which objects exist, which
 * exist only as references and which are new. Afterwards GetSrcObj answers lookups, while
 * GetDstObjectId and CalculateObjectId allocate destination ids for new objects on demand and
 * write them back so later lookups reuse them.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    class ObjectTranslator
    {
        /// <summary>
        /// count only presizes the dictionary.
        /// </summary>
        internal ObjectTranslator(UInt32 orgId, RepId repId, Int32 count)
        {
            mOrgId = orgId;
            mRepId = repId;

            mSrcObjIds = new Dictionary<long, ReplicatedObjectInfoPusher>(count);
        }

        /// <summary>
        /// Overwrites any entry already stored for the key.
        /// </summary>
        internal void Add(long key, ReplicatedObjectInfoPusher value)
        {
            mSrcObjIds[key] = value;
        }

        /// <summary>
        /// Every entry ends in one of three states: found with a positive id (bExists), found with
        /// a negative id (a reference, so -42 becomes 42 with bExistsReference), or not found
        /// (ObjectId -1, allocated later). Each updated entry is written back into the dictionary.
        /// </summary>
        internal ChangesetTranslator ReconcileObjectIds()
        {
            int startTime = System.Environment.TickCount;

            List<Guid> objectGuids = new List<Guid>();
            foreach (var objInfo in mSrcObjIds.Values)
            {
                objectGuids.Add(objInfo.GUID);
            }

            Dictionary<Guid, Int64> guidTable = DataQueryFactory.Get().GetGuidTable(mOrgId, mRepId, objectGuids);

            mLog.InfoFormat("Time building guid translation table {0} ms. {1} objects",
                System.Environment.TickCount - startTime, mSrcObjIds.Count);

            List<Int64> keys = new List<Int64>(mSrcObjIds.Keys);
            foreach (Int64 objKey in keys)
            {
                ReplicatedObjectInfoPusher obj = mSrcObjIds[objKey];
                // TryGetValue writes straight into obj.ObjectId; on a miss the id is reset to -1
                // to mark the object as new.
                if (!guidTable.TryGetValue(obj.GUID, out obj.ObjectId))
                {
                    obj.ObjectId = -1;
                }
                else if (obj.ObjectId < 0)
                {
                    // If the object exists in the table but objectId is negative is that the object is a reference
                    // and not exists really in the db.
                    obj.ObjectId = -obj.ObjectId;
                    obj.bExistsReference = true;
                }
                else
                {
                    obj.bExists = true;
                }
                mSrcObjIds[objKey] = obj;
            }

            return new ChangesetTranslator(mOrgId, mRepId);
        }

        /// <summary>
        /// Allocates a destination id only for an entry that is neither existing nor a reference
        /// and still has ObjectId -1; unknown ids are logged and ignored.
        /// </summary>
        internal void CalculateObjectId(Int64 objId)
        {
            ReplicatedObjectInfoPusher replObj = GetSrcObj(objId);
            if (PusherObjectOperator.IsNull(ref replObj))
            {
                mLog.ErrorFormat(
                    "Won't give an objId to the object {0} because it is null", objId);
                return;
            }

            if (replObj.bExists)
                return;

            if (replObj.bExistsReference)
                return;

            if (replObj.ObjectId == -1)
            {
                replObj.ObjectId = DataQueryFactory.Get().GetNextRepositoryObjectIdForBulkOperation(mOrgId, mRepId);
                mSrcObjIds[objId] = replObj;
            }
        }

        /// <summary>
        /// Unknown ids yield the null object that PusherObjectOperator.IsNull recognizes, not an
        /// exception.
        /// </summary>
        internal ReplicatedObjectInfoPusher GetSrcObj(Int64 objId)
        {
            if (mSrcObjIds.ContainsKey(objId))
                return mSrcObjIds[objId];

            return PusherObjectOperator.GetNullReplicatedObjectInfoPusher();
        }

        /// <summary>
        /// Allocates the next bulk-operation id when replObj has none and stores the updated info
        /// under srcObjId, so a later GetSrcObj for that id returns the allocated id.
        /// </summary>
        internal Int64 GetDstObjectId(Int64 srcObjId, ReplicatedObjectInfoPusher replObj)
        {
            if (replObj.ObjectId != -1)
                return replObj.ObjectId;

            long nextObjectId = DataQueryFactory.Get().GetNextRepositoryObjectIdForBulkOperation(mOrgId, mRepId);
            replObj.ObjectId = nextObjectId;
            mSrcObjIds[srcObjId] = replObj;
            return nextObjectId;
        }

        readonly UInt32 mOrgId;
        readonly RepId mRepId;

        readonly Dictionary<Int64, ReplicatedObjectInfoPusher> mSrcObjIds;

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Replication");
    }
}
