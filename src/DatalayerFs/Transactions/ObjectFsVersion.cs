/*
 * Maps each transacted record type to the Int16 format version stored with its records, through
 * one switch over TransactionFiles.ObjectType that returns private constants. Twenty-two types map
 * onto sixteen constants, so some types share a version. The review and review-user kinds are
 * grouped the same way ObjectStructSize groups their byte lengths. The class holds no state, so
 * calls need no order.
 */
namespace DatalayerFs.Transactions
{
    using System;

    /// <summary>
    /// Gives the format version stored with each transacted record type. A type with no case throws
    /// NotSupportedException, so a new ObjectType value needs a case here and in ObjectStructSize.
    /// </summary>
    internal class ObjectFsVersion
    {
        /// <summary>
        /// Returns a compile-time constant, so the same type always yields the same value; for
        /// example Revision yields 3, and RevisionMerge yields 1 through MERGE_CURRENT_FS_VERSION.
        /// </summary>
        internal static Int16 GetFsVersion(TransactionFiles.ObjectType type)
        {
            switch (type)
            {
                case TransactionFiles.ObjectType.Item:
                    return ITEM_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Revision:
                    return REVISION_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Branch:
                    return BRANCH_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Changeset:
                    return CHANGESET_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Label:
                    return LABEL_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Link:
                    return LINK_CURRENT_FS_VERSION;
                // Link realizations share the link version, so changing LINK_CURRENT_FS_VERSION
                // affects both.
                case TransactionFiles.ObjectType.LinkRealization:
                    return LINK_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.RevisionMerge:
                    return MERGE_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Attribute:
                    return ATTRIBUTE_CURRENT_FS_VERSION;
                // Attribute realizations share the attribute version, though ObjectStructSize
                // gives them a larger size of their own.
                case TransactionFiles.ObjectType.AttributeRealization:
                    return ATTRIBUTE_CURRENT_FS_VERSION;
                // The stacked labels give the update kind the same version as its base type:
                // Review and ReviewUpdate both return 3, and ObjectStructSize gives both the same
                // 61-byte size.
                case TransactionFiles.ObjectType.Review:
                case TransactionFiles.ObjectType.ReviewUpdate:
                    return REVIEW_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.ReviewComment:
                case TransactionFiles.ObjectType.ReviewCommentUpdate:
                    return REVIEW_COMMENT_CURRENT_FS_VERSION;
                // All three review-user kinds return 1 here and share the 10-byte
                // REVIEW_USER_STRUCT_SIZE in ObjectStructSize.
                case TransactionFiles.ObjectType.ReviewUser:
                case TransactionFiles.ObjectType.ReviewUserDelete:
                case TransactionFiles.ObjectType.ReviewUserUpdate:
                    return REVIEW_USER_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Reference:
                    return REFERENCE_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.ReplicationLog:
                    return REPLICATION_LOG_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.Acl:
                    return ACL_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.AclEntry:
                    return ACL_ENTRY_CURRENT_FS_VERSION;
                case TransactionFiles.ObjectType.AclInheritanceEntry:
                    return ACL_INHERITANCE_ENTRY_CURRENT_FS_VERSION;
                // Any value without a case ends up here, including an integer cast to ObjectType
                // outside its declared members; the message shows the enum value's name, or its
                // number if it has no name.
                default:
                    throw new NotSupportedException(string.Format(
                        "transacted type '{0}' unsupported", type));
            }
        }

        /// <summary>
        /// Changing a constant changes the version of every record of each type mapped to it.
        /// </summary>
        private const Int16 ITEM_CURRENT_FS_VERSION = 1;
        /// <summary>
        /// Revision, review and review comment are the only types at version 3; every other
        /// constant is 1.
        /// </summary>
        private const Int16 REVISION_CURRENT_FS_VERSION = 3;
        private const Int16 BRANCH_CURRENT_FS_VERSION = 1;
        private const Int16 CHANGESET_CURRENT_FS_VERSION = 1;
        private const Int16 LABEL_CURRENT_FS_VERSION = 1;
        private const Int16 LINK_CURRENT_FS_VERSION = 1;
        private const Int16 MERGE_CURRENT_FS_VERSION = 1;
        private const Int16 ATTRIBUTE_CURRENT_FS_VERSION = 1;
        private const Int16 REVIEW_CURRENT_FS_VERSION = 3;
        private const Int16 REVIEW_COMMENT_CURRENT_FS_VERSION = 3;
        private const Int16 REVIEW_USER_CURRENT_FS_VERSION = 1;
        private const Int16 REFERENCE_CURRENT_FS_VERSION = 1;
        private const Int16 REPLICATION_LOG_CURRENT_FS_VERSION = 1;
        private const Int16 ACL_CURRENT_FS_VERSION = 1;
        private const Int16 ACL_ENTRY_CURRENT_FS_VERSION = 1;
        private const Int16 ACL_INHERITANCE_ENTRY_CURRENT_FS_VERSION = 1;
    }
}
