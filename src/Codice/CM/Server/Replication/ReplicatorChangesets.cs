/*
 * Tracks changesets during replication in three groups: those replicated as complete, those
 * referenced by id, and those already read. Complete changesets are indexed both by ChangesetId
 * and by object Id, and both maps are added to and removed from together. A changeset that is
 * already complete is not recorded as referenced or read. This lets callers ask which referenced
 * ids still need reading and which have been read. The complete set also gives the time range its
 * timestamps span.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class ReplicatorChangesets
    {
        Dictionary<long, ChangesetInfo> mCompletedCsets = new Dictionary<long, ChangesetInfo>();
        Dictionary<long, ChangesetInfo> mCompletedCsetsByObjId = new Dictionary<long, ChangesetInfo>();
        Dictionary<long, object> mReferencedChangesets = new Dictionary<long, object>();
        Dictionary<long, ChangesetInfo> mAlreadyReadChangesets = new Dictionary<long, ChangesetInfo>();

        /// <summary>
        /// Duplicates by ChangesetId are ignored. Both indexes are filled at once so that lookups
        /// by either id agree.
        /// </summary>
        internal void AddCompleteChangeset(ChangesetInfo csetInfo)
        {
            if (mCompletedCsets.ContainsKey(csetInfo.ChangesetId))
                return;

            mCompletedCsetsByObjId.Add(csetInfo.Id, csetInfo);
            mCompletedCsets.Add(csetInfo.ChangesetId, csetInfo);
        }

        /// <summary>
        /// Null input, changesets already complete and repeated reads are all ignored, so the first
        /// read of a changeset is the one kept.
        /// </summary>
        internal void AddReadChangeset(ChangesetInfo csetInfo)
        {
            if (csetInfo is null)
                return;

            if (mCompletedCsets.ContainsKey(csetInfo.ChangesetId))
                return;

            if (mAlreadyReadChangesets.ContainsKey(csetInfo.ChangesetId))
                return;

            mAlreadyReadChangesets.Add(csetInfo.ChangesetId, csetInfo);
        }

        /// <summary>
        /// The dictionary is used as a set, and its values are always null.
        /// </summary>
        internal void AddReferencedChangeset(long csetId)
        {
            if (mCompletedCsets.ContainsKey(csetId))
                return;

            if (mReferencedChangesets.ContainsKey(csetId))
                return;

            mReferencedChangesets.Add(csetId, null);
        }

        /// <summary>
        /// Returns the referenced ids that have no read entry yet, that is, those still to be
        /// fetched.
        /// </summary>
        internal List<long> GetPendingToReadChangesetIds()
        {
            List<long> result = new List<long>();
            foreach (long csetid in mReferencedChangesets.Keys)
            {
                if (!mAlreadyReadChangesets.ContainsKey(csetid))
                    result.Add(csetid);
            }
            return result;
        }

        /// <summary>
        /// Only read changesets that were also referenced are returned; a read that was never
        /// referenced is left out.
        /// </summary>
        internal List<ChangesetInfo> GetAlreadyReadChangesets()
        {
            List<ChangesetInfo> result = new List<ChangesetInfo>();
            foreach (long csetid in mReferencedChangesets.Keys)
            {
                if (mAlreadyReadChangesets.ContainsKey(csetid))
                    result.Add(mAlreadyReadChangesets[csetid]);
            }
            return result;
        }

        internal ChangesetInfo GetCompleteChangeset(long csetId)
        {
            ChangesetInfo cset;
            if (!mCompletedCsets.TryGetValue(csetId, out cset))
                return null;
            return cset;
        }

        internal List<ChangesetInfo> GetCompleteChangesets()
        {
            return new List<ChangesetInfo>(mCompletedCsets.Values);
        }

        /// <summary>
        /// Removes the changeset from both indexes so they stay in step; unknown ids are ignored.
        /// </summary>
        internal void RemoveCompleteChangeset(long csetId)
        {
            if (!mCompletedCsets.ContainsKey(csetId))
                return;

            ChangesetInfo cset = mCompletedCsets[csetId];
            mCompletedCsets.Remove(csetId);
            mCompletedCsetsByObjId.Remove(cset.Id);
        }

        /// <summary>
        /// Returns the earliest UtcTimeStamp among complete changesets, or the current time when
        /// there are none.
        /// </summary>
        internal DateTime GetStartDate()
        {
            if (mCompletedCsets.Count == 0)
                return SystemDateTime.GetDateTime();
            DateTime smallestDate = DateTime.MaxValue;

            foreach (ChangesetInfo cset in mCompletedCsets.Values)
            {
                DateTime date = cset.UtcTimeStamp;

                if (date < smallestDate)
                    smallestDate = date;
            }

            return smallestDate;
        }

        /// <summary>
        /// Returns the latest UtcTimeStamp, or SystemDateTime.MaxValue when no changeset is
        /// complete.
        /// </summary>
        internal DateTime GetEndDate()
        {
            if (mCompletedCsets.Count == 0)
                return SystemDateTime.MaxValue;

            DateTime biggestDate = SystemDateTime.MinValue;

            foreach (ChangesetInfo cset in mCompletedCsets.Values)
            {
                DateTime date = cset.UtcTimeStamp;

                if (date > biggestDate)
                    biggestDate = date;
            }

            return biggestDate;
        }

        /// <summary>
        /// Looks up by object id, not by changeset id.
        /// </summary>
        internal bool IsReplicatedAsComplete(long iobjid)
        {
            return mCompletedCsetsByObjId.ContainsKey(iobjid);
        }
    }
}
