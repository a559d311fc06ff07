namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Identifies SCM attributes that can be queried. Attributes are organized
    /// for each generic object type.
    /// </summary>
    public enum EnumQueryAttributeType : int
    {
        /// <summary>
        /// Long that identifies the object inside a repository.
        /// </summary>
        Id = 0,
        /// <summary>
        /// Guid that identifies the object globally.
        /// </summary>
        Guid,
        /// <summary>
        /// String that identifies the comment for this change.
        /// </summary>
        Comment,
        /// <summary>
        /// Owner who made this change.
        /// </summary>
        Owner,

        /// <summary>
        /// Date of the change.
        /// </summary>
        Date,

        /// <summary>
        /// Common attribute that identifies attribute type common for attributes.
        /// </summary>
        AttributeTypeCommon,
        /// <summary>
        /// Common attribute that identifies attribute value common for attributes.
        /// </summary>
        AttributeValueCommon,

        /// <summary>
        /// Members are numbered implicitly from Id = 0, so inserting or reordering entries
        /// renumbers everything after the change.
        /// </summary>
        ObjReplicationSourceServer,
        ObjReplicationSourceRepository,
        ObjReplicationSourceId,
        ObjReplicationLogId,
        ObjReplicationSourceDate,

        /// <summary>
        /// Revision Type.
        /// </summary>
        RevisionType,
        /// <summary>
        /// RevisionReturnParent and ChangesetReturnParent sit beside the parent filters as separate
        /// attributes.
        /// </summary>
        RevisionSize,
        RevisionChangeset,
        RevisionBranch,
        RevisionItem,
        RevisionItemId,
        RevisionParent,
        RevisionLast,
        RevisionReturnParent,
        RevisionWokspaceCheckoutId,
        RevisionArchived,

        /// <summary>
        /// Marker Name.
        /// </summary>
        MarkerName,

        MarkerBranch,
        MarkerChangeset,

        /// <summary>
        /// Branch Name.
        /// </summary>
        BranchName,

        BranchParent,
        BranchChangesets,
        BranchItem,

        /// <summary>
        /// Attributes Entity Name.
        /// </summary>
        AttributeEntityName,

        /// <summary>
        /// Attributes Entity Source id
        /// </summary>
        AttributeEntitySource,

        /// <summary>
        /// Attributes Entity Value
        /// </summary>
        AttributeEntityValue,
        AttributeType,

        /// <summary>
        /// Source object of the attribute
        /// </summary>
        AttributeSrcObj,
        AttributeValue,

        /// <summary>
        /// Links
        /// </summary>
        LinkEntityName,

        LinkEntitySource,
        LinkEntityDestination,
        LinkType,
        LinkSrcObj,
        LinkDstObj,

        /// <summary>
        /// Merges
        /// </summary>
        MergeSrcBranch,
        MergeDstBranch,
        MergeSrcRev,
        MergeDstRev,
        MergeSrcChangeset,
        MergeDstChangeset,

        /// <summary>
        /// Users
        /// </summary>
        UserName,

        UserCode,
        UserGroup,
        UserActive,

        /// <summary>
        /// Changesets
        /// </summary>
        ChangesetId,

        ChangesetBranch,
        ChangesetOnlyWithRevisions,
        ChangesetParent,
        ChangesetReturnParent,

        /// <summary>
        /// Shelves
        /// </summary>
        ShelveId,

        /// <summary>
        /// Workspaces
        /// </summary>
        WorkspaceId,

        WorkspaceName,
        WorkspaceMachine,
        WorkspacePath,
        WorkspaceOwner,

        /// <summary>
        /// Repositories
        /// </summary>
        RepositoryObjId,
        RepositoryGuid,
        RepositoryRepId,
        RepositoryServer,
        RepositoryName,
        RepositoryAlias,
        RepositoryOwner,

        /// <summary>
        /// Moves
        /// </summary>
        MoveSrcChangeset,
        MoveSrcBranch,
        MoveSrcDirRev,
        MoveDstChangeset,
        MoveDstBranch,
        MoveDstDirRev,

        /// <summary>
        /// SourceId, SourceServer and SourceRepository come after the object replication attributes
        /// and are separate values from them.
        /// </summary>
        SourceId,
        SourceServer,
        SourceRepository,
        ReplicationLogId,
        ReplicationLogDate,
        ReplicationLogOwner,
        ReplicationLogPackage,

        ReplicationLogBranch,

        /// <summary>
        /// Values continue implicitly; appending at the end is the only change that keeps existing
        /// numbers.
        /// </summary>
        ReviewTitle,
        ReviewAssignee,
        ReviewStatus,
        ReviewTarget,
        ReviewTargetId,
        ReviewTargetType,

        CommentRevisionId,
        CommentReviewId,
        CommentLocationSpec,

        SecuredPath,
        SecuredPathTag,
    }
}
