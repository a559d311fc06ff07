/*
 * Serializable data records exchanged during replication: replicated link, attribute and move
 * realizations, revision merges, changesets with their parent GUID, sync requests and responses,
 * pending incoming and outgoing changesets, branch heads and branch filters. Most types are plain
 * fields. The two types that carry a timestamp store it as raw UTC ticks and expose both a UTC
 * view and a local-time view of it.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe5.Codice.CM.Common.Replication
{
	[Serializable]
	public class ReplicatedLinkRealization : RepObjectInfo
	{
		public long LinkId;
		public long SrcId;
		public long DstId;
	}

	[Serializable]
	public class ReplicatedAttributeRealization : RepObjectInfo
	{
		public long AttributeId;
		public long SourceObject;
		public string Value;
	}

	[Serializable]
	public class ReplicatedMoveRealization : RepObjectInfo
	{
		public long ItemId;
		public long SrcDirRevId;
		public string SrcCMPath;
		public long DstDirRevId;
		public string DstCMPath;
	}

	[Serializable]
	public class ReplicatedRevisionMerge
	{
		public long SrcRevId;
		public long DstRevId;
		/// <summary>
		/// Kept as a raw short rather than as the MergeChangeType used by RevisionMerge.
		/// </summary>
		public short Type;
		public long LinkRealId;
	}

	[Serializable]
	public class ReplicatedChangesetInfo : ChangesetInfo
	{
		public Guid ParentGUID;
	}

	[Serializable]
	public class ReplicatedBranchChangesets
	{
		public ReplicatedChangesetInfo[] ChangesetsOnBranch;
		public MergeLink[] MergeLinks;
		public ReplicatedChangesetInfo ParentChangeset;
	}

	[Serializable]
	public class ReplicatedChildLink
	{
		public long ObjectId;
		public long ParentId;
	}

	[Serializable]
	public class ReplicationSourceInfo
	{
		public long Id;
		public string Server;
		public string RepositoryName;
		public Guid GUID;
	}

	[Serializable]
	public class ReplicationOperationInfo
	{
		public ReplicationSourceInfo Source;
		public long RepId;
		public bool bPackage;
	}

	[Serializable]
	public class ReplicationLogEntryInfo
	{
		public long Id;
		public ReplicationSourceInfo Source;
		public bool bPackage;
		public SEID Owner;
		public long FIdOwner;

		public DateTime LocalTimeStamp
		{
			get
			{
				// Zero ticks means the stamp was never set and maps to DateTime.MinValue, so an
				// unset stamp is not shifted by the time zone offset.
				if (mUtcTicks == 0)
					return DateTime.MinValue;
				// new DateTime(ticks) has Unspecified kind, which ToLocalTime treats as UTC before
				// converting it to local time.
				return new DateTime((long)mUtcTicks).ToLocalTime();
			}
		}

		public DateTime UtcTimeStamp
		{
			// Unlike LocalTimeStamp, zero comes back as is, and the value has Unspecified kind,
			// not Utc.
			get { return new DateTime((long)mUtcTicks); }
			// Only the tick count is stored and the Kind is dropped, so a local-time value set
			// here would be read back as if it were UTC.
			set { mUtcTicks = (ulong)value.Ticks; }
		}

		/// <summary>
		/// Held as unsigned ticks; the casts round-trip because DateTime ticks are never negative.
		/// </summary>
		ulong mUtcTicks;
	}

	[Serializable]
	public class PendingChangesets
	{
		public ChangesetInfo[] Incoming;
		public ChangesetInfo[] Outgoing;
	}

	[Serializable]
	public class BranchesHeadsData
	{
		public IList<BranchHead> Heads;
	}

	[Serializable]
	public class BranchHead
	{
		public Guid Branch;
		public Guid Changeset;
	}

	[Serializable]
	public class CandidateLabels
	{
		public Guid Label;
		public Guid Changeset;
	}

	[Serializable]
	public class BranchCandidates
	{
		public Guid Branch;
		public IList<Guid> Changesets;
	}

	[Serializable]
	public class SyncNewObjectsInfoRequest
	{
		public IList<Guid> Branches;
		public IList<Guid> NewBranches;
	}

	[Serializable]
	public class SyncNewObjectsInfoResponse
	{
		public IList<SyncBranchInfo> Branches;
		public IList<NewSyncBranchInfo> NewBranches;
	}

	[Serializable]
	public class NewSyncBranchInfo
	{
		public SyncBranchInfo Branch;
		public IList<Guid> Changesets;
	}

	[Serializable]
	public class SyncBranchInfo : ObjectInfo
	{
		public string Comment;
		public Guid GUID;
		public string Name;

		/// <summary>
		/// Same ticks scheme as ReplicationLogEntryInfo: zero maps to MinValue, and any other
		/// stored ticks are read as UTC.
		/// </summary>
		public DateTime LocalTimeStamp
		{
			get
			{
				if (mUtcTicks == 0)
					return DateTime.MinValue;
				return new DateTime((long)mUtcTicks).ToLocalTime();
			}
		}

		public DateTime UtcTimeStamp
		{
			get { return new DateTime((long)mUtcTicks); }
			set { mUtcTicks = (ulong)value.Ticks; }
		}

		ulong mUtcTicks;
	}

	[Serializable]
	public class ReplicationSyncStatus
	{
		public ReplicationSourceInfo Source;
		public IList<PendingBranch> Branches;
	}

	[Serializable]
	public class PendingBranch
	{
		public SyncBranchInfo Branch;
		public IList<Guid> IncommingChangesets;
		public IList<Guid> OutgoingChangesets;
	}

	[Serializable]
	public class BranchesFilter
	{
		public IList<Guid> IncludedBranches;
		public IList<Guid> ExcludedBranches;
	}
}
