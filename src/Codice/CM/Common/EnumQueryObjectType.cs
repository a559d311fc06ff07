namespace Codice.CM.Common
{
    /// <summary>
    /// Object types that can be queried from the SCM Server.
    /// </summary>
    public enum EnumQueryObjectType : int
    {
        /// <summary>
        /// Implicit numbering from 0; order changes alter every later value.
        /// </summary>
        Revision = 0,

        Marker,

        Branch,

        AttributeEntity,
        Attribute,

        LinkEntity,
        Link,

        Merge,

        Changeset,

        Shelve,

        User,

        Repository,

        RemovedRealization,
        MoveRealization,

        ReplicationLog,
        ReplicationSource,

        Review,
        ReviewComment,

        SecuredPath,

        ChangeReviewComment
    }
}
