/*
 * Serializable data carriers for replication: copies of links, attributes, moves, merges and
 * security ids, progress and result counters, source and log descriptions, and parameters that
 * select which changesets to send. Most are public fields with a parameterless constructor. The
 * only logic sits in the timestamp properties of ReplicationLogEntryInfo and in
 * ReplicationParameters.IsPartialReplicationPackage.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedSEID
    {
        public string data;
        public bool bIsGroup;
        public long Id;
        public string name;
        /// <summary>
        /// Copies Data and IsGroup out of seid, so seid must not be null. The numeric id and name
        /// come from the caller.
        /// </summary>
        public ReplicatedSEID(long id, SEID seid, string name)
        {
            data = seid.Data;
            this.Id = id;
            this.bIsGroup = seid.IsGroup;
            this.name = name;
        }
    }

    [Serializable]
    public class ReplicatedLinkRealization : RepObjectInfo
    {
        public long LinkId;
        public long SrcId;
        public long DstId;

        #region Default constructor

        public ReplicatedLinkRealization()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicatedAttributeRealization : RepObjectInfo
    {
        public long AttributeId;
        public long SourceObject;
        public string Value;

        #region Default constructor

        public ReplicatedAttributeRealization()
        {
        }

        #endregion
    }
    [Serializable]
    public class ReplicatedMoveRealization : RepObjectInfo
    {
        public long ItemId;
        public long SrcDirRevId;
        public string SrcCMPath;
        public long DstDirRevId;
        public string DstCMPath;

        #region Default constructor

        public ReplicatedMoveRealization()
        {
        }

        #endregion
    }
    [Serializable]
    public class ReplicatedRevisionMerge
    {
        public long SrcRevId;
        public long DstRevId;
        public short Type;
        public long LinkRealId;

        #region Default constructor

        public ReplicatedRevisionMerge()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicationStatus
    {
        /// <summary>
        /// The underlying values are spelled out, so reordering the members does not change the
        /// short each name maps to.
        /// </summary>
        [Serializable]
        public enum RequestSource : short
        {
            Server = 0,
            Client = 1,
            PROTECTED_REPOSITORY = 2
        };
        public EnumReplicationStatus Status;
        public long Progress;
        public Exception ErrorException;
        public ReplicatedDataInfo Info;

        #region Default constructor

        public ReplicationStatus()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicatedDataInfo
    {
        public long CreatedRevs;
        public IList CreatedBranches;
        public long CreatedLinkReals;
        public long CreatedMoveReals;
        public long CreatedLinks;
        public long CreatedRevisionMerges;
        public long CreatedItems;
        public long CreatedLabels;
        public long CreatedLabelReals;
        public long CreatedChangesets;
        public long CreatedAttributes;
        public long CreatedAttributeReals;
        public long CreatedReviewComments;
        public long CreatedReviews;

        public long CreatedACLs;
        public IList Messages;

        #region Default constructor
        public ReplicatedDataInfo()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicatedChangesetInfo : ChangesetInfo
    {
        public Guid ParentGUID;

        #region Default constructor

        public ReplicatedChangesetInfo()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicatedBranchChangesets
    {
        public ReplicatedChangesetInfo[] ChangesetsOnBranch;
        public MergeLink[] MergeLinks;
        public ReplicatedChangesetInfo ParentChangeset;

        #region Default constructor

        public ReplicatedBranchChangesets()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicatedChildLink
    {
        public long ObjectId;
        public long ParentId;

        public ReplicatedChildLink()
        {
        }
    }

    [Serializable]
    public class ReplicationSourceInfo
    {
        public long Id;
        public string Server;
        public string RepositoryName;
        public Guid GUID;

        #region Default constructor

        public ReplicationSourceInfo()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicationOperationInfo
    {
        public ReplicationSourceInfo Source;
        public RepId RepId;
        public bool bPackage;

        #region Default constructor

        public ReplicationOperationInfo()
        {
        }

        #endregion
    }

    [Serializable]
    public class ReplicationLogEntryInfo
    {
        public long Id;
        public ReplicationSourceInfo Source;
        public bool bPackage;
        public SEID Owner;
        public long FIdOwner;

        #region TimeStamp

        /// <summary>
        /// Zero ticks, the default of the unset field, return DateTime.MinValue instead of a
        /// converted value. Because the field is unsigned, "&lt;= 0" only matches zero.
        /// </summary>
        public DateTime LocalTimeStamp
        {
            get
            {
                if (mUtcTicks <= 0)
                    return DateTime.MinValue;
                return new DateTime((long)mUtcTicks).ToLocalTime();
            }
        }

        public DateTime UtcTimeStamp
        {
            // new DateTime(long) yields Kind Unspecified, which ToLocalTime in LocalTimeStamp
            // treats as UTC. The setter stores value.Ticks as given without converting Kind, so
            // callers are expected to pass UTC.
            get { return new DateTime((long)mUtcTicks); }
            set { mUtcTicks = (ulong)value.Ticks; }
        }

        #endregion

        #region Default constructor

        public ReplicationLogEntryInfo()
        {
        }

        #endregion

        /// <summary>
        /// Raw tick count behind both timestamp properties, zero until UtcTimeStamp is set.
        /// </summary>
        private ulong mUtcTicks;
    }

    [Serializable]
    public class ReplicationParameters
    {
        public long[] MissingCs;
        public bool FetchAcls;
        public bool CreatePackage;
        /// <summary>
        /// -1 marks a changeset bound as not set.
        /// </summary>
        public long BaseChangeset = -1;
        public long StartChangeset = -1;
        public long EndChangeset = -1;

        /// <summary>
        /// True only when building a package and at least one of StartChangeset or EndChangeset is
        /// set. Example: CreatePackage true, StartChangeset 10 and EndChangeset -1 give true, while
        /// CreatePackage false gives false whatever the bounds. BaseChangeset plays no part.
        /// </summary>
        public bool IsPartialReplicationPackage()
        {
            return CreatePackage && (StartChangeset >= 0 || EndChangeset >= 0);
        }

        #region Default constructor

        public ReplicationParameters()
        {
        }

        #endregion
    }

    [Serializable]
    public class PendingChangesets
    {
        public ChangesetInfo[] Incoming;
        public ChangesetInfo[] Outgoing;

        #region Default constructor

        public PendingChangesets()
        {
        }

        #endregion
    }

}
