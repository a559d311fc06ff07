/*
 * Serializable report of a replication's state: a status value, an optional exception, a progress
 * count, and a ReplicatedDataInfo that tallies created objects by kind.
 */
using System;
using System.Collections;

namespace PlasticPipe5.Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationStatus
    {
        public EnumReplicationStatus Status;
        public Exception ErrorException;
        public ReplicatedDataInfo Info;

        public long Progress = 0;
    }

    [Serializable]
    public class ReplicatedDataInfo
    {
        /// <summary>
        /// Every counter starts at zero, so a fresh instance reads as nothing created.
        /// </summary>
        public long CreatedRevs = 0;
        public long CreatedLinkReals = 0;
        public long CreatedMoveReals = 0;
        public long CreatedLinks = 0;
        public long CreatedRevisionMerges = 0;
        public long CreatedItems = 0;
        public long CreatedLabels = 0;
        public long CreatedLabelReals = 0;
        public long CreatedChangesets = 0;
        public long CreatedAttributes = 0;
        public long CreatedAttributeReals = 0;
        public long CreatedReviewComments = 0;
        public long CreatedReviews = 0;
        public long CreatedACLs = 0;

        /// <summary>
        /// Both lists have no initializer and stay null until assigned, so check for null before
        /// reading them.
        /// </summary>
        public IList CreatedBranches;

        public IList Messages;
    }
}
