/*
 * Holds the in-memory maps that translate changesets between a source repository and the
 * destination repository given by org and RepId during replication. Callers fill it through the
 * Cache and Map methods with source changesets, reference guids, destination parent ids and
 * source-to-destination id pairs. They then ask for destination ids by guid, by source object id
 * or by source changeset id. Only guid lookups fall back to the destination database, and they
 * remember what they find; every other lookup answers from the caches alone. An entry that cannot
 * be resolved yields -1 or Guid.Empty instead of an exception.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal class ChangesetTranslator
    {
        internal ChangesetTranslator(uint orgId, RepId repId)
        {
            mOrgId = orgId;
            mRepId = repId;
        }

        internal bool IsDestinationChangesetIdCached(Guid csGuid)
        {
            return mDstCsetIdByGuid.ContainsKey(csGuid);
        }    

        /// <summary>
        /// Misses are not cached. An unknown guid is therefore queried again on each call, until it
        /// exists in the destination or is cached through CacheDstCsetId.
        /// </summary>
        internal long GetDestinationChangesetIdFromGuid(Guid csGuid)
        {
            long result;
            if (mDstCsetIdByGuid.TryGetValue(csGuid, out result))
            {
                return result;
            }

            ChangesetInfo changeset = GetDestinationChangeset(csGuid);
            if (changeset == null)
            {
                return UnknownChangesetId;
            }

            mDstCsetIdByGuid[csGuid] = changeset.ChangesetId;
            return changeset.ChangesetId;
        }

        internal bool IsSourceChangesetObjId(long srcObjId)
        {
            return mSrcChangesetObjid.ContainsKey(srcObjId);
        }

        /// <summary>
        /// An unknown object id reports false, exactly like a known changeset that is incomplete.
        /// </summary>
        internal bool IsSourceChangesetObjIdComplete(long srcObjId)
        {
            ChangesetInfo changeset;
            if (!mSrcChangesetObjid.TryGetValue(srcObjId, out changeset))
            {
                return false;
            }

            return changeset.bIsComplete;
        }

        /// <summary>
        /// Takes two hops: from the source object id to the cached source ChangesetInfo, then from
        /// its ChangesetId through the map filled by MapSourceCsetIdToDestination. A miss at either
        /// hop gives -1.
        /// </summary>
        internal long GetDestinationChangesetIdFromSourceObjectId(long srcObjId)
        {
            ChangesetInfo changeset;
            if (!mSrcChangesetObjid.TryGetValue(srcObjId, out changeset))
            {
                return UnknownChangesetId;
            }

            return GetDestinationCsetIdFromSourceCsetId(changeset.ChangesetId);
        }

        internal void CacheSourceChangeset(ChangesetInfo csInfo)
        {
            // Add throws on a repeated ChangesetId, so each source changeset can be cached only
            // once. The object-id index, by contrast, simply overwrites.
            mSrcChangesets.Add(csInfo.ChangesetId, csInfo);
            mSrcChangesetObjid[csInfo.Id] = csInfo;
        }

        internal void CacheSourceReference(long srcObjId, Guid guid)
        {
            mObjSrcReferenceGuid[srcObjId] = guid;
        }

        internal void CacheDstParentId(long srcParentObjId, long dstParentCsetId)
        {
            mParentCsetId[srcParentObjId] = dstParentCsetId;
        }

        internal void CacheDstCsetId(Guid csetGuid, long dstCsetId)
        {
            mDstCsetIdByGuid[csetGuid] = dstCsetId;
        }

        internal long GetDestinationParentIdFromSourceObjectId(long srcParentObjId)
        {
            long result;
            if (mParentCsetId.TryGetValue(srcParentObjId, out result))
            {
                return result;
            }

            return UnknownChangesetId;
        }

        /// <summary>
        /// The child's ParentId is used as a source parent object id, so this only succeeds when
        /// that id was registered through CacheDstParentId.
        /// </summary>
        internal long GetDestinationParentIdFromSourceChildChangesetId(long srcChildCsetId)
        {
            ChangesetInfo srcChangeset;
            if (!mSrcChangesets.TryGetValue(srcChildCsetId, out srcChangeset))
            {
                return UnknownChangesetId;
            }

            return GetDestinationParentIdFromSourceObjectId(srcChangeset.ParentId);
        }

        internal void MapSourceCsetIdToDestination(long srcCsetId, long dstCsetId)
        {
            mSrcDstCsetMap[srcCsetId] = dstCsetId;
        }

        internal long GetDestinationCsetIdFromSourceCsetId(long srcCsetId)
        {
            long result;
            if (mSrcDstCsetMap.TryGetValue(srcCsetId, out result))
            {
                return result;
            }

            return UnknownChangesetId;
        }

        /// <summary>
        /// Changesets cached through CacheSourceChangeset take precedence over plain references
        /// cached through CacheSourceReference.
        /// </summary>
        internal Guid GetGuidFromSourceObjectId(long srcObjId)
        {
            ChangesetInfo changeset;
            if (mSrcChangesetObjid.TryGetValue(srcObjId, out changeset))
            {
                return changeset.GUID;
            }

            Guid result;
            if (mObjSrcReferenceGuid.TryGetValue(srcObjId, out result))
            {
                return result;
            }

            return Guid.Empty;
        }

        internal long GetSourceObjectIdChangesetId(long srcCsetId)
        {
            ChangesetInfo csetInfo;
            if (mSrcChangesets.TryGetValue(srcCsetId, out csetInfo))
            {
                return csetInfo.Id;
            }

            return UnknownChangesetId;
        }

        /// <summary>
        /// Returns null when the guid has no changeset object, which shows as a negative id, or
        /// when that object id does not resolve to a changeset.
        /// </summary>
        ChangesetInfo GetDestinationChangeset(Guid csGuid)
        {
            long changesetId = DataQueryFactory.Get().GetObjectIdFromGuid(
                mOrgId, mRepId, csGuid, ObjectType.ChangeSet);

            if (changesetId < 0)
                return null;

            ChangesetInfo changeset = DataQueryFactory.Get().FindChangesetByObjectId(
                mOrgId, mRepId, changesetId);

            if (changeset == null)
                return null;

            return changeset;
        }

        /// <summary>
        /// The value returned by every lookup that the caches cannot resolve.
        /// </summary>
        const long UnknownChangesetId = -1;

        readonly RepId mRepId;
        readonly uint mOrgId;

        /// <summary>
        /// Source changesets keyed by changeset id. mSrcChangesetObjid holds the same objects keyed
        /// by object id.
        /// </summary>
        Dictionary<long, ChangesetInfo> mSrcChangesets = new Dictionary<long, ChangesetInfo>();
        /// <summary>
        /// Maps a source parent object id to a destination parent changeset id.
        /// </summary>
        Dictionary<long, long> mParentCsetId = new Dictionary<long, long>();
        Dictionary<long, ChangesetInfo> mSrcChangesetObjid = new Dictionary<long, ChangesetInfo>();

        Dictionary<long, long> mSrcDstCsetMap = new Dictionary<long, long>();
        Dictionary<long, Guid> mObjSrcReferenceGuid = new Dictionary<long, Guid>();
        Dictionary<Guid, long> mDstCsetIdByGuid = new Dictionary<Guid, long>();
    }
}
