/*
 * Lays out and opens the per-transaction files under storagePath/transaction/<transaction id>/,
 * one fixed-name file per object type or kind of pending change. Typed object files are
 * memory-mapped storage files whose format version and record size come from ObjectFsVersion and
 * ObjectStructSize for that type. Other kinds are exposed only as paths for the serializers to
 * read and write. Every path lookup goes through GetFilePath, which creates the transaction
 * directory on demand, so even read-only lookups leave an empty directory behind. ClearFiles
 * deletes a transaction's directory, and GetExistingTransactions lists the ones still on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Transactions
{
    internal class TransactionFiles
    {
        /// <summary>
        /// Each member maps to its own file name in GetTransactedFilePath; a new member needs a
        /// case there, or lookups throw NotSupportedException.
        /// </summary>
        internal enum ObjectType
        {
            Item,
            Revision,
            Branch,
            Changeset,
            Label,
            Link,
            LinkRealization,
            RevisionMerge,
            Attribute,
            AttributeRealization,
            Review,
            ReviewUpdate,
            ReviewComment,
            ReviewCommentUpdate,
            Reference,
            ReplicationLog,
            Acl,
            AclUpdate,
            AclEntry,
            AclInheritanceEntry,
            ReviewUser,
            ReviewUserDelete,
            ReviewUserUpdate
        }

        internal TransactionFiles(
            string storagePath,
            IActiveAlertTopic jetAlertTopic)
        {
            mTransactionsPath = Path.Combine(storagePath, TRANSACTION_FOLDER);
            mJetAlertTopic = jetAlertTopic;
        }

        /// <summary>
        /// Opens the type's file only if it already exists; on success the caller owns the returned
        /// file and must close it.
        /// </summary>
        internal bool TryGetTransactedFile(
            Guid trId, ObjectType type, out IMemoryMappedStorageFile file)
        {
            string path = GetTransactedFilePath(trId, type);

            if (!File.Exists(path))
            {
                file = null;
                return false;
            }

            file = StandardPerfMemoryMappedFile.Build(
                path, ObjectFsVersion.GetFsVersion(type), ObjectStructSize.GetSize(type),
                null, mJetAlertTopic);
            return true;
        }

        /// <summary>
        /// Creates a file sized for count records of the type through BuildMemoryMappedFile,
        /// without checking whether one already exists; BuildOrGetTransactedFile is the variant
        /// that keeps an existing file.
        /// </summary>
        internal IMemoryMappedStorageFile BuildTransactedFile(
            int count,
            ObjectType type,
            Guid trId)
        {
            string path = GetTransactedFilePath(trId, type);
            short fsVersion = ObjectFsVersion.GetFsVersion(type);
            int structSize = ObjectStructSize.GetSize(type);

            return BuildMemoryMappedFile(path, fsVersion,
                structSize, count * structSize);
        }

        internal IMemoryMappedStorageFile BuildOrGetTransactedFile(
            int count,
            ObjectType type,
            Guid trId)
        {
            string path = GetTransactedFilePath(trId, type);
            short fsVersion = ObjectFsVersion.GetFsVersion(type);
            int structSize = ObjectStructSize.GetSize(type);

            // An existing file is reopened as is and count is ignored, so the records this
            // transaction already wrote are kept.
            if (File.Exists(path))
                return StandardPerfMemoryMappedFile.Build(
                    path, fsVersion, structSize, null, mJetAlertTopic);

            return BuildMemoryMappedFile(path, fsVersion,
                structSize, count * structSize);
        }

        /// <summary>
        /// These getters only build paths inside the transaction directory, creating that directory
        /// when needed; the files themselves are written and read by the serializers and readers.
        /// </summary>
        internal string GetTransactedFixedReferencesFilePath(Guid trId)
        {
            return GetFilePath(trId, FIXED_REFS_FILE);
        }

        internal string GetTransactedRevisionReferencesFilePath(Guid trId)
        {
            return GetFilePath(trId, REVISION_REFS_FILE);
        }

        internal string GetTransactedChangesetReferencesFilePath(Guid trId)
        {
            return GetFilePath(trId, CHANGESET_REFS_FILE);
        }

        internal string GetTransactedBranchHeadsFilePath(Guid trId)
        {
            return GetFilePath(trId, BRANCH_HEADS_FILE);
        }

        internal string GetTransactedChangesetAsCompleteFilePath(Guid trId)
        {
            return GetFilePath(trId, COMPLETE_CSETS_FILE);
        }

        internal string GetTransactedLabeledCsetsToUpdate(Guid trId)
        {
            return GetFilePath(trId, LABELED_CSETS_FILE);
        }

        internal string GetTransactedAttributeRealizationUpdate(Guid trId)
        {
            return GetFilePath(trId, ATTR_REAL_UPDATE_FILE);
        }

        internal string GetTransactedMoveRealizationsFilePath(Guid trId)
        {
            return GetFilePath(trId, "moverealizations.dat");
        }

        /// <summary>
        /// Uses the same file name as ObjectType.AclUpdate in GetTransactedFilePath, so this path
        /// and that typed file are one file.
        /// </summary>
        internal string GetTransactedAclUpdatesFilePath(Guid trId)
        {
            return GetFilePath(trId, ACL_UPDATE_FILE);
        }

        /// <summary>
        /// Removes the whole transaction directory and every file in it. A missing directory is a
        /// no-op, and failures are only logged, so callers are not told when files remain.
        /// </summary>
        internal void ClearFiles(Guid trId)
        {
            string transactionPath = Path.Combine(mTransactionsPath, trId.ToString());

            try
            {
                if (!Directory.Exists(transactionPath))
                    return;

                Directory.Delete(transactionPath, true);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Unable to delete transaction directory '{0}': {1}.",
                    transactionPath, e.Message);
            }
        }

        /// <summary>
        /// Returns one id per subdirectory of the transaction folder, or an empty list when the
        /// folder does not exist. Guid.Parse throws FormatException on any subdirectory name that
        /// is not a GUID, and that fails the whole call.
        /// </summary>
        internal List<Guid> GetExistingTransactions()
        {
            if (!Directory.Exists(mTransactionsPath))
                return new List<Guid>(0);

            string[] dirs = Directory.GetDirectories(mTransactionsPath);

            List<Guid> trIds = new List<Guid>(dirs.Length);
            foreach (string dir in dirs)
                trIds.Add(Guid.Parse(Path.GetFileName(dir)));

            return trIds;
        }

        /// <summary>
        /// Creates the 'committed' file with format version 0, holding a single REP_ID_SIZE-byte
        /// record.
        /// </summary>
        internal IMemoryMappedStorageFile CreateTransactionRepFile(Guid trId)
        {
            string repFile = GetFilePath(trId, TRANSACTION_REP_FILE);
            return BuildMemoryMappedFile(
                repFile, 0, REP_ID_SIZE, REP_ID_SIZE);
        }

        /// <summary>
        /// Returns null when the transaction has no 'committed' file; otherwise the caller must
        /// close the returned file.
        /// </summary>
        internal IMemoryMappedStorageFile GetTransactionRepFile(Guid trId)
        {
            string repFile = GetFilePath(trId, TRANSACTION_REP_FILE);

            if (!File.Exists(repFile))
                return null;

            return StandardPerfMemoryMappedFile.Build(
                repFile, 0, REP_ID_SIZE, null, mJetAlertTopic);
        }

        /// <summary>
        /// Creates the file at headerSize plus dataSize bytes, then reopens it through
        /// StandardPerfMemoryMappedFile with the given record size. For structSize 24 and dataSize
        /// 96 the file is 106 bytes.
        /// </summary>
        IMemoryMappedStorageFile BuildMemoryMappedFile(
            string path, short fsVersion, int structSize, int dataSize)
        {
            int headerSize = 10;

            MemoryMappedStorageFile.Create(
                path, fsVersion, headerSize + dataSize);

            return StandardPerfMemoryMappedFile.Build(
                path, fsVersion, structSize, null, mJetAlertTopic);
        }

        /// <summary>
        /// Maps an object type to its file name. Every declared enum member has a case, so the
        /// default branch is reached only for values outside the declared members.
        /// </summary>
        string GetTransactedFilePath(Guid trId, ObjectType type)
        {
            string fileName;
            switch (type)
            {
                case ObjectType.Item:
                    fileName = "items.dat";
                    break;
                case ObjectType.Revision:
                    fileName = "revisions.dat";
                    break;
                case ObjectType.Branch:
                    fileName = "branches.dat";
                    break;
                case ObjectType.Changeset:
                    fileName = "changesets.dat";
                    break;
                case ObjectType.Label:
                    fileName = "labels.dat";
                    break;
                case ObjectType.Link:
                    fileName = "links.dat";
                    break;
                case ObjectType.LinkRealization:
                    fileName = "linkrealizations.dat";
                    break;
                case ObjectType.RevisionMerge:
                    fileName = "revisionmerges.dat";
                    break;
                case ObjectType.Attribute:
                    fileName = "attributes.dat";
                    break;
                case ObjectType.AttributeRealization:
                    fileName = "attributereals.dat";
                    break;
                case ObjectType.Review:
                    fileName = "reviews.dat";
                    break;
                case ObjectType.ReviewUpdate:
                    fileName = REVIEW_UPDATE_FILE;
                    break;
                case ObjectType.ReviewComment:
                    fileName = "reviewcomments.dat";
                    break;
                case ObjectType.ReviewCommentUpdate:
                    fileName = REVIEW_COMMENT_UPDATE_FILE;
                    break;
                case ObjectType.ReviewUser:
                    fileName = "reviewusers.dat";
                    break;
                case ObjectType.ReviewUserDelete:
                    fileName = REVIEW_USERS_DELETE_FILE;
                    break;
                case ObjectType.ReviewUserUpdate:
                    fileName = REVIEW_USERS_UPDATE_FILE;
                    break;
                case ObjectType.Reference:
                    fileName = "references.dat";
                    break;
                case ObjectType.ReplicationLog:
                    fileName = "replicationlogs.dat";
                    break;
                case ObjectType.Acl:
                    fileName = "acls.dat";
                    break;
                case ObjectType.AclUpdate:
                    fileName = ACL_UPDATE_FILE;
                    break;
                case ObjectType.AclEntry:
                    fileName = "aclentries.dat";
                    break;
                case ObjectType.AclInheritanceEntry:
                    fileName = "aclinhentries.dat";
                    break;
                default:
                    throw new NotSupportedException(
                        string.Format("transacted type '{0}' unsupported", type));
            }

            return GetFilePath(trId, fileName);
        }

        /// <summary>
        /// Creating the directory here gives every path getter a side effect on disk.
        /// Directory.CreateDirectory also succeeds when the directory already exists, so the check
        /// only saves a call.
        /// </summary>
        string GetFilePath(Guid trId, string fileName)
        {
            string transactionPath = Path.Combine(mTransactionsPath,trId.ToString());

            if (!Directory.Exists(transactionPath))
                Directory.CreateDirectory(transactionPath);

            return Path.Combine(transactionPath, fileName);
        }

        static readonly ILog mLog = LogManager.GetLogger("Transaction");

        readonly string mTransactionsPath;
        readonly IActiveAlertTopic mJetAlertTopic;

        const string TRANSACTION_FOLDER = "transaction";
        const string FIXED_REFS_FILE = "fixedreferences.dat";
        const string REVISION_REFS_FILE = "revisionreferences.dat";
        const string CHANGESET_REFS_FILE = "changesetreferences.dat";
        const string BRANCH_HEADS_FILE = "branchheads.dat";
        const string COMPLETE_CSETS_FILE = "completecsets.dat";
        const string LABELED_CSETS_FILE = "labeledcsets.dat";
        const string ATTR_REAL_UPDATE_FILE = "updatedattreals.dat";
        const string REVIEW_UPDATE_FILE = "updatereview.dat";
        const string REVIEW_COMMENT_UPDATE_FILE = "updatereviewcomment.dat";
        const string REVIEW_USERS_DELETE_FILE = "deletereviewusers.dat";
        const string REVIEW_USERS_UPDATE_FILE = "updatereviewusers.dat";
        const string ACL_UPDATE_FILE = "updateacl.dat";
        const string TRANSACTION_REP_FILE = "committed";

        /// <summary>
        /// Size in bytes of the single record in the 'committed' file.
        /// </summary>
        const int REP_ID_SIZE = 8;
    }
}
