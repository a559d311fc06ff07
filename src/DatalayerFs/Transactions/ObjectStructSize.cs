/*
 * Maps each transacted object kind to the fixed length of its record, so callers can size or step
 * through transaction file records by type. Most lengths are sums of per-field widths written out
 * beside each constant, a few are plain literals, and the revision length comes from the
 * RevisionRow serializer. GetSize is the only entry point and rejects kinds it does not list.
 */
namespace DatalayerFs.Transactions
{
    using System;

    internal class ObjectStructSize
    {
        /// <summary>
        /// Several kinds share a length: Link and LinkRealization both use LINK_STRUCT_SIZE, review
        /// and review comment creates and updates each share one, and the three review user kinds
        /// share one. Any kind not listed here throws NotSupportedException, so a new transacted
        /// kind must be added to this switch before it can be sized.
        /// </summary>
        internal static int GetSize(TransactionFiles.ObjectType type)
        {
            switch (type)
            {
                case TransactionFiles.ObjectType.Item:
                    return ITEM_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Revision:
                    return REVISION_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Branch:
                    return BRANCH_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Changeset:
                    return CHANGESET_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Label:
                    return LABEL_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Link:
                    return LINK_STRUCT_SIZE;
                case TransactionFiles.ObjectType.LinkRealization:
                    return LINK_STRUCT_SIZE;
                case TransactionFiles.ObjectType.RevisionMerge:
                    return REVISION_MERGE_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Attribute:
                    return ATTRIBUTE_STRUCT_SIZE;
                case TransactionFiles.ObjectType.AttributeRealization:
                    return ATTRIBUTE_REALIZATION_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Review:
                case TransactionFiles.ObjectType.ReviewUpdate:
                    return REVIEW_STRUCT_SIZE;
                case TransactionFiles.ObjectType.ReviewComment:
                case TransactionFiles.ObjectType.ReviewCommentUpdate:
                    return REVIEW_COMMENT_STRUCT_SIZE;
                case TransactionFiles.ObjectType.ReviewUser:
                case TransactionFiles.ObjectType.ReviewUserDelete:
                case TransactionFiles.ObjectType.ReviewUserUpdate:
                    return REVIEW_USER_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Reference:
                    return REFERENCE_STRUCT_SIZE;
                case TransactionFiles.ObjectType.ReplicationLog:
                    return REPLICATION_LOG_STRUCT_SIZE;
                case TransactionFiles.ObjectType.Acl:
                    return ACL_STRUCT_SIZE;
                case TransactionFiles.ObjectType.AclEntry:
                    return ACL_ENTRY_STRUCT_SIZE;
                case TransactionFiles.ObjectType.AclInheritanceEntry:
                    return ACL_INHERITANCE_ENTRY_STRUCT_SIZE;
                default:
                    throw new NotSupportedException(string.Format(
                        "transacted type '{0}' unsupported", type));
            }
        }

        /// <summary>
        /// Sums to 33: three 8-wide fields (24), two 4-wide fields (8) and a 1-wide type.
        /// </summary>
        private const int ITEM_STRUCT_SIZE =
            8 + // Parent Id
            4 + // Repository Id
            8 + // StringData.StrId
            4 + // StringData.Offset
            8 + // CreationDate
            1;  // Type

        /// <summary>
        /// The revision row the transaction writes (RevisionRow).
        /// </summary>
        private const int REVISION_STRUCT_SIZE = Serializers.RevisionRow.StructSize;

        /// <summary>
        /// Sums to 52: five 8-wide fields (40) and three 4-wide fields (12).
        /// </summary>
        private const int BRANCH_STRUCT_SIZE =
            8 + // Id
            8 + // TimeStamp
            4 + // OwnerId
            8 + // ParentBranchId
            8 + // ParentChangesetId
            4 + // RepositoryId
            8 + // StringData.StrId
            4; // StringData.Offset

        /// <summary>
        /// The branch widths again, five 8-wide and three 4-wide fields, plus a 1-wide Automatic
        /// flag: 40 + 12 + 1 = 53.
        /// </summary>
        private const int CHANGESET_STRUCT_SIZE =
            8 + // Id
            8 + // BranchId
            8 + // Parent
            4 + // ownerId
            8 + // CreationTime
            4 + // RepositoryId
            8 + // StringData.StrId
            4 + // StringData.Offset
            1; // Automatic

        /// <summary>
        /// Sums to 48: four 8-wide fields (32) and four 4-wide fields (16), with a second string
        /// reference for the comment.
        /// </summary>
        private const int LABEL_STRUCT_SIZE =
            8 + // Id
            8 + // Date
            4 + // OwnerId
            4 + // RepositoryId
            8 + // StringData.StrId
            4 + // StringData.Offset
            8 + // Comment.StrId
            4; // Comment.Offset

        /// <summary>
        /// Sums to 44: four 8-wide fields (32) and three 4-wide fields (12), two string references
        /// among them; ATTRIBUTE_STRUCT_SIZE repeats this layout.
        /// </summary>
        private const int LINK_STRUCT_SIZE =
            8 + // Id
            4 + // RepositoryId
            8 + // StringData.StrId
            4 + // StringData.Offset
            8 + // StringData.StrId
            4 + // SringData.Offset
            8; // RevisionFromId

        private const int REVISION_MERGE_STRUCT_SIZE = 18;

        private const int ATTRIBUTE_STRUCT_SIZE =
            8 + // Id
            4 + // RepositoryId
            8 + // StringData.StrId
            4 + // StringData.Offset
            8 + // StringData.StrId
            4 + // SringData.Offset
            8; // RevisionFromId

        /// <summary>
        /// The attribute layout plus an 8-wide RevisionToId: 44 + 8 = 52.
        /// </summary>
        private const int ATTRIBUTE_REALIZATION_STRUCT_SIZE =
            8 + // Id
            4 + // RepositoryId
            8 + // StringData.StrId
            4 + // StringData.Offset
            8 + // StringData.StrId
            4 + // SringData.Offset
            8 + // RevisionFromId
            8; // RevisionToId

        private const int REVIEW_STRUCT_SIZE = 61;

        private const int REVIEW_COMMENT_STRUCT_SIZE = 69;

        /// <summary>
        /// Sums to 10: two 4-wide ids and two 1-wide fields.
        /// </summary>
        private const int REVIEW_USER_STRUCT_SIZE =
            4 + // ReviewId
            4 + // ReviewerId
            1 + // Result
            1; // Notify

        private const int REFERENCE_STRUCT_SIZE = 21;

        private const int REPLICATION_LOG_STRUCT_SIZE = 21;

        /// <summary>
        /// Sums to 8: two 4-wide fields.
        /// </summary>
        private const int ACL_STRUCT_SIZE =
            4 + // Id
            4; // ReplicaId

        private const int ACL_ENTRY_STRUCT_SIZE = 28;

        /// <summary>
        /// Sums to 12: an 8-wide AclId and a 4-wide ReplicaId.
        /// </summary>
        private const int ACL_INHERITANCE_ENTRY_STRUCT_SIZE =
            8 + // AclId
            4; // ReplicaId
    }
}
