/*
 * Lists every queryable attribute as a named integer, grouped under headings for common fields,
 * replication, revisions, markers, branches, attributes, links, merges, users, changesets,
 * shelvesets, moves, replication sources and logs, reviews, comments and secured paths. Each value
 * is explicit and distinct, and the values span 0 to 106 with only 58 to 69 unassigned. Several
 * groups take numbers far from their main run, so a member's place in the list tells nothing about
 * its value, and a new member needs a number no other member uses.
 */
using System;


namespace Codice.CM.Common
{
    [CompatibilityGuidAttribute("2982de12-154b-4e83-832c-f210d9c668c3")]
    public enum EnumQueryAttributeType
    {
        /////////////////////////////////////////////////
        //COMMON
        Id = 0,
        /// <summary>
        /// Guid, Comment, Owner and Date continue the common run 0 to 4 that starts with Id.
        /// </summary>
        Guid = 1,
        Comment = 2,
        Owner = 3,
        Date = 4,

        //Replication attributes ////////////////////////
        AttributeTypeCommon = 5,
        /// <summary>
        /// The two common attribute fields are 5 and 6, and the replication source and log fields
        /// follow at 7 to 11.
        /// </summary>
        AttributeValueCommon = 6,

        ObjReplicationSourceServer = 7,
        ObjReplicationSourceRepository = 8,
        ObjReplicationSourceId = 9,
        ObjReplicationLogId = 10,
        ObjReplicationSourceDate = 11,

        /////////////////////////////////////////////////
        //REVISIONS
        RevisionType = 12,
        /// <summary>
        /// The revision values run from 12 through 22, except that RevisionShelve below is numbered
        /// 95.
        /// </summary>
        RevisionSize = 13,
        RevisionChangeset = 14,
        RevisionBranch = 15,
        RevisionItem = 16,
        RevisionItemId = 17,
        RevisionParent = 18,
        RevisionLast = 19,
        RevisionReturnParent = 20,
        RevisionWokspaceCheckoutId = 21,
        RevisionArchived = 22,
        /// <summary>
        /// Declared with the revisions but numbered 95, between SecuredPathTag (94) and
        /// CommentParentId (96).
        /// </summary>
        RevisionShelve = 95,

        /////////////////////////////////////////////////
        //MARKERS
        MarkerName = 23,
        MarkerBranch = 24,
        MarkerChangeset = 25,

        /////////////////////////////////////////////////
        //BRANCHES
        BranchName = 26,
        /// <summary>
        /// Branch values here run 26 to 29, while BranchLastChangeset (101) and BranchHidden (103)
        /// are declared near the end.
        /// </summary>
        BranchParent = 27,
        BranchChangesets = 28,
        BranchItem = 29,

        /////////////////////////////////////////////////
        //ATTRIBUTES
        AttributeEntityName = 30,
        AttributeEntitySource = 31,
        AttributeEntityValue = 32,
        AttributeType = 33,
        AttributeSrcObj = 34,
        AttributeValue = 35,

        /////////////////////////////////////////////////
        //LINKS
        LinkEntityName = 36,
        LinkEntitySource = 37,
        LinkEntityDestination = 38,
        LinkType = 39,
        LinkSrcObj = 40,
        LinkDstObj = 41,

        /////////////////////////////////////////////////
        //MERGES
        MergeSrcBranch = 42,
        MergeDstBranch = 43,
        MergeSrcRev = 44,
        MergeDstRev = 45,
        MergeSrcChangeset = 46,
        MergeDstChangeset = 47,

        /////////////////////////////////////////////////
        //USERS
        UserName = 48,
        /// <summary>
        /// The user values run 48 to 51, and the changeset run 52 to 56 follows at once, with
        /// ShelveId at 57.
        /// </summary>
        UserCode = 49,
        UserGroup = 50,
        UserActive = 51,

        /////////////////////////////////////////////////
        //CHANGESETS
        ChangesetId = 52,
        ChangesetBranch = 53,
        ChangesetOnlyWithRevisions = 54,
        ChangesetParent = 55,
        ChangesetReturnParent = 56,

        /////////////////////////////////////////////////
        //SHELVESETS
        ShelveId = 57,

        /////////////////////////////////////////////////
        //MOVES
        MoveSrcChangeset = 70,
        /// <summary>
        /// Move values run 70 to 75, which begins after the unassigned gap 58 to 69.
        /// </summary>
        MoveSrcBranch = 71,
        MoveSrcDirRev = 72,
        MoveDstChangeset = 73,
        MoveDstBranch = 74,
        MoveDstDirRev = 75,

        /////////////////////////////////////////////////
        //REPLICATIONSOURCE
        SourceId = 76,
        /// <summary>
        /// The replication source group (76 to 78) is separate from the common ObjReplicationSource
        /// members 7 to 9.
        /// </summary>
        SourceServer = 77,
        SourceRepository = 78,

        /////////////////////////////////////////////////
        //REPLICATIONLOG
        ReplicationLogId = 79,
        ReplicationLogDate = 80,
        ReplicationLogOwner = 81,
        ReplicationLogPackage = 82,
        ReplicationLogBranch = 83,

        /////////////////////////////////////////////////
        //REVIEWS
        ReviewTitle = 84,
        /// <summary>
        /// The review values are 84 to 89 plus ReviewModifiedDate 100 and the merge-request pair
        /// 105 and 106.
        /// </summary>
        ReviewAssignee = 85,
        ReviewStatus = 86,
        ReviewTarget = 87,
        ReviewTargetId = 88,
        ReviewTargetType = 89,
        /// <summary>
        /// Numbered 100 and placed among reviews, although the comment group holds 99 and 102 on
        /// either side.
        /// </summary>
        ReviewModifiedDate = 100,
        ReviewMergeRequestStatus = 105,
        ReviewMergeDestinationBranch = 106,

        /////////////////////////////////////////////////
        //COMMENTS
        CommentRevisionId = 90,
        /// <summary>
        /// The comment values are 90 to 92, then 96 to 99 and 102, because 93 to 95 belong to
        /// secured paths and RevisionShelve.
        /// </summary>
        CommentReviewId = 91,
        CommentLocationSpec = 92,
        CommentParentId = 96,
        CommentType = 97,
        CommentChangesetId = 98,
        CommentAppliedInChangesetId = 99,
        CommentModifiedDate = 102,

        /////////////////////////////////////////////////
        //SECURED PATHS
        SecuredPath = 93,
        /// <summary>
        /// The secured path values take 93 and 94 from inside the comment numbering.
        /// </summary>
        SecuredPathTag = 94,

        /////////////////////////////////////////////////
        //BRANCHES
        BranchLastChangeset = 101,

        // BRANCHES
        BranchHidden = 103,

        /// <summary>
        /// A changeset attribute numbered 104, apart from the changeset run 52 to 56, and the
        /// highest value is still ReviewMergeDestinationBranch at 106.
        /// </summary>
        ChangesetIgnoreHidden = 104
    }
}
