/*
 * Serializable messages for synchronising branches between repositories, built mostly from GUIDs.
 * They cover branch heads, candidate changesets and labels, requests and responses about new
 * objects, pending incoming and outgoing changesets per branch, branch filters, and pushed files
 * with their destination revision id. SyncBranchInfo is the one type with behaviour, converting
 * its stored UTC ticks into local and UTC DateTime values.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchesHeadsData
    {
        public IList<BranchHead> Heads;

        #region Default constructor

        public BranchesHeadsData()
        {
        }

        #endregion
    }

    [Serializable]
    public class BranchHead
    {
        public Guid Branch;
        public Guid Changeset;

        #region Default constructor

        public BranchHead()
        {
        }

        #endregion
    }

    [Serializable]
    public class CandidateLabels
    {
        public Guid Label;
        public Guid Changeset;

        #region Default constructor

        public CandidateLabels()
        {
        }

        #endregion
    }

    [Serializable]
    public class BranchCandidates
    {
        public Guid Branch;
        public IList<Guid> Changesets;

        #region Default constructor

        public BranchCandidates()
        {
        }

        #endregion
    }

    [Serializable]
    public class SyncNewObjectsInfoRequest
    {
        public IList<Guid> Branches;
        public IList<Guid> NewBranches;

        #region Default constructor

        public SyncNewObjectsInfoRequest()
        {
        }

        #endregion
    }

    [Serializable]
    public class SyncNewObjectsInfoResponse
    {
        public IList<SyncBranchInfo> Branches;
        public IList<NewSyncBranchInfo> NewBranches;

        #region Default constructor

        public SyncNewObjectsInfoResponse()
        {
        }

        #endregion
    }

    [Serializable]
    public class NewSyncBranchInfo
    {
        public SyncBranchInfo Branch;
        public IList<Guid> Changesets;

        #region Default constructor

        public NewSyncBranchInfo()
        {
        }

        #endregion
    }

    [Serializable]
    public class SyncBranchInfo : ObjectInfo
    {
        public string Comment;
        public Guid GUID;
        public string Name;

        #region TimeStamp

        public DateTime LocalTimeStamp
        {
            get
            {
                // Same rule as ReplicationLogEntryInfo: zero ticks, the unset default, return
                // DateTime.MinValue rather than a converted value.
                if (mUtcTicks <= 0)
                    return DateTime.MinValue;
                return new DateTime((long)mUtcTicks).ToLocalTime();
            }
        }

        public DateTime UtcTimeStamp
        {
            // The getter returns Kind Unspecified, and the setter stores value.Ticks without
            // converting, so callers are expected to pass a UTC value.
            get { return new DateTime((long)mUtcTicks); }
            set { mUtcTicks = (ulong)value.Ticks; }
        }

        #endregion

        private ulong mUtcTicks;
    }

    [Serializable]
    public class ReplicationSyncStatus
    {
        public ReplicationSourceInfo Source;
        /// <summary>
        /// One ReplicationSourceInfo with a list of PendingBranch entries, each naming a branch and
        /// the changeset GUIDs in either direction.
        /// </summary>
        public IList<PendingBranch> Branches;

        #region Default constructor

        public ReplicationSyncStatus()
        {
        }

        #endregion
    }

    [Serializable]
    public class PendingBranch
    {
        public SyncBranchInfo Branch;
        public IList<Guid> IncommingChangesets;
        public IList<Guid> OutgoingChangesets;

        #region Default constructor

        public PendingBranch()
        {
        }

        #endregion
    }

    [Serializable]
    public class BranchesFilter
    {
        public IList<Guid> IncludedBranches;
        public IList<Guid> ExcludedBranches;

        #region Default constructor

        public BranchesFilter()
        {
        }

        #endregion
    }

    [Serializable]
    public class PushedFile
    {
        /// <summary>
        /// The destination side is a bare revision id, while the source side carries a full
        /// RevisionInfo.
        /// </summary>
        public long DstRevId;
        public RevisionInfo SrcRevInfo;

        #region Default constructor

        public PushedFile()
        {
        }

        #endregion
    }
}
