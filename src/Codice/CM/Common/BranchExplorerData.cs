/*
 * These are plain serializable record types collected in one container, with one list for each
 * kind of row. Branch, changeset and label rows each carry a numeric id of their own, and they
 * point at one another through id fields such as BrId, ParentBrId, HeadCset, CsetId and
 * ParentCsetId. The containers and the rows have no behaviour: the code that fills them decides
 * what they hold.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// What the branch explorer draws for a time range of a repository: its
    /// branches, changesets, merge links and labels. GUIDs travel as two longs.
    /// </summary>
    [Serializable]
    public class BranchExplorerData
    {
        [Serializable]
        public class Branch
        {
            public long BrId;
            public long GuidHigh;
            public long GuidLow;
            public string FullName;
            public DateTime TimeStamp;
            public long ParentBrId;
            public long HeadCset;
            public bool IsHidden;
            public SEID Owner;
        }

        [Serializable]
        public class Changeset
        {
            public long CsetId;
            public long ObjectId;
            /// <summary>
            /// These two strings name where a replicated changeset came from.
            /// </summary>
            public string ReplicationSourceRepServer;
            public string ReplicationSourceRepName;
            public long GuidHigh;
            public long GuidLow;
            public DateTime TimeStamp;
            public long BrId;
            public long ParentCsetId;
            public SEID Owner;
        }

        [Serializable]
        public class MergeLink
        {
            /// <summary>
            /// A merge link has no numeric id. Its own identity, its source and its destination are
            /// each given only as a pair of GUID halves.
            /// </summary>
            public long GuidHigh;
            public long GuidLow;
            public long SourceGuidHigh;
            public long SourceGuidLow;
            public long DestinationGuidHigh;
            public long DestinationGuidLow;
            public string Name;
        }

        [Serializable]
        public class Label
        {
            public long LabelId;
            public string Name;
            public long BrId;
            public long GuidHigh;
            public long GuidLow;
            public long CsetId;
            public SEID Owner;
        }

        /// <summary>
        /// None of the four lists has an initializer, so each one stays null until the code that
        /// fills this object assigns it.
        /// </summary>
        public List<Branch> Branches;
        public List<Changeset> Changesets;
        public List<MergeLink> MergeLinks;
        public List<Label> Labels;
    }
}
