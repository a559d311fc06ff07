/*
 * Builds the on-disk paths used by the file-based data layer from four values: a base folder, an
 * optional separate blob folder, and a prefix and suffix wrapped around top-level folder names and
 * repository folder names. Paths nest as the base, then an org_<id> folder (left out for
 * organization 0), then either the shared prefixed repositories folder or a per-repository folder,
 * then a category subfolder and a file. Most methods only build strings from the four fields set
 * in the constructor. GetFixedRootFilePath may rename a file, two queue getters create folders,
 * and the counting, listing and scanning methods read the file system, in some cases recovering
 * organization and repository ids from folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace DatalayerFs
{
    /// <summary>
    /// Instances never change their fields after construction, so one instance can be shared by all
    /// callers. WithBasePath returns a new instance rather than changing this one.
    /// </summary>
    public class StorageFilePaths
    {
        /// <summary>
        /// Organization folders are named org_&lt;orgId&gt; directly under the base path and never
        /// get the prefix or suffix, unlike the repositories folder and repository folders.
        /// GetExistingOrganizationIdsOlderThan scans for this same bare name.
        /// </summary>
        internal const string ORG_STORAGE_NAME = "org_";
        /// <summary>
        /// Written right after the prefix, so a repository folder is
        /// &lt;prefix&gt;rep_&lt;id&gt;&lt;suffix&gt;. The builders and both parsers
        /// (GetRepositoryIdsOlderThan and GetRepIdFromDirectoryName) depend on this exact text and
        /// on its length when they cut the id out of a folder name.
        /// </summary>
        internal const string REP_STORAGE_NAME = "rep_";
        /// <summary>
        /// Added in front of the whole prefixed repository folder name. With prefix "p_" and suffix
        /// "_s", repository 5 becomes deleted_p_rep_5_s. It is the one public storage-name constant
        /// in this class.
        /// </summary>
        public const string DELETED_REP_STORAGE_NAME = "deleted_";
        /// <summary>
        /// Resolved through GetFixedRootFilePath, so the folder gets the prefix and suffix.
        /// GetBackupScheduleFile places one dated file per day inside it.
        /// </summary>
        internal const string BACKUP_SCHEDULE_STORAGE_NAME = "backupschedule";
        /// <summary>
        /// Shared per-organization folder for server-level data such as the repository list,
        /// triggers, ACLs, purges, jobs, workspaces and access tokens. GetFixedRootFilePath also
        /// checks for its bare, unprefixed form.
        /// </summary>
        internal const string REPOSITORIES_STORAGE_NAME = "repositories";
        internal const string ACCESS_TOKENS_STORAGE_NAME = "accesstokens";

        /// <summary>
        /// Every path that uses this folder is rooted at mBlobPath instead of mBasePath, so blob
        /// data can live on another volume while the rest of the repository folder stays under the
        /// base path.
        /// </summary>
        const string BLOB_STORAGE_NAME                    = "blobs";
        const string REPLICA_STORAGE_NAME                 = "replica";

        // #SECURITY-ABAC-INI
        internal const string SECURITY_STORAGE_NAME = "security";

        // #SECURITY-ABAC-END

        // #CODE-REVIEW-INI
        internal const string CODE_REVIEW_STORAGE_NAME = "codereview";
        // #CODE-REVIEW-END

        // #ATTRIBUTES-INI
        internal const string ATTRIBUTES_STORAGE_NAME = "attributes";
        // #ATTRIBUTES-END

        const string REVISIONS_STORAGE_NAME = "revisions";
        /// <summary>
        /// Category subfolders inside each repository folder. Each repository getter below pairs
        /// one of these folders with one file name through GetRepositoryFilePath.
        /// </summary>
        internal const string BRANCHES_STORAGE_NAME = "branches";
        internal const string CHANGESETS_STORAGE_NAME = "changesets";
        internal const string LABELS_STORAGE_NAME = "labels";
        internal const string ITEMS_STORAGE_NAME = "items";
        internal const string LINKS_STORAGE_NAME = "links";

        /// <summary>
        /// Composite format for string.Format. The date argument is written as a four-digit year,
        /// then month and day with hyphens, followed by .dat.
        /// </summary>
        const string BACKUP_SCHEDULE_FILE = "{0:yyyy-MM-dd}.dat";
        const string INFO_FILE = "info.dat";
        const string REPOSITORY_FILE = "repositories.dat";
        const string REPOSITORY_INTERNAL_INFO_FILE = "repository.dat";
        const string TRIGGERS_FILE = "triggers.dat";
        const string SUBSCRIPTIONS_FILE = "subscriptions.dat";
        const string REPOSITORY_SUBSCRIPTION_STORAGE_NAME = "subscriptions";
        const string REPOSITORY_SUBSCRIPTIONS_FILE = "repositorysubscriptions.dat";
        const string OBJECT_SUBSCRIPTIONS_FILE = "objectsubscriptions.dat";

        // #SECURITY-INI
        const string SEID_FILE = "seids.dat";
        /// <summary>
        /// These ACL file names are used twice: at the shared repositories-folder level and per
        /// repository inside the security subfolder.
        /// </summary>
        internal const string ACL_FILE = "acls.dat";
        internal const string ACL_ENTRIES_FILE = "aclentries.dat";
        internal const string ACL_INHERITED_ENTRIES_FILE = "aclinhentries.dat";
        const string SECURED_ITEMS_FILE = "secureditems.dat";
        const string SECURED_ITEM_TAGS_FILE = "secureditemtags.dat";
        // #SECURITY-END

        internal const string ATTRIBUTES_FILE = "attributes.dat";
        internal const string ATTRIBUTE_REALIZATIONS_FILE = "attributereals.dat";
        const string ATTRIBUTE_REALIZATION_VALUES_FILE = "attributerealvalues.dat";

        internal const string TREES_STORAGE_NAME         = "trees";
        const string TREES_FILE                         = "trees.dat";
        const string TREES_INDEX_FILE                   = "trees.idx";
        /// <summary>
        /// The same names.dat is used in the repositories, attributes, branches, labels, links and
        /// trees folders. Only the enclosing folder tells the files apart.
        /// </summary>
        const string NAMES_FILE                         = "names.dat";

        const string XLINKS_FILE                        = "xlinks.dat";

        const string REVISIONS_INDEX_FILE               = "revisions.idx";
        /// <summary>
        /// The same text is also used as PURGE_REVISIONS_FILE, which lives in the purge folder
        /// instead, so the two never collide.
        /// </summary>
        internal const string REVISIONS_DATA_FILE               = "revisions.dat";

        const string BLOBS_INDEX_FILE                   = "blobs.idx";
        const string BLOBS_REFERENCES_FILE              = "blobreferences.dat";
        const string COLLAB_REVISION_BLOBS_FILE         = "collabrevisionblobs.dat";
        const string PENDING_BLOBS_LIST_FILE            = "pendingblobs.dat";
        const string FILE_TO_UPLOAD_INFO_FILE           = "filetoupload.dat";
        /// <summary>
        /// Data file 0 is blobs.dat, and file n is blobs.&lt;n&gt;.dat. The bare name plus the
        /// extension also form the "blobs*.dat" search pattern used by
        /// GetRepositoryBlobDataNumFiles.
        /// </summary>
        const string BLOBS_DATA_NAME_WITHOUT_EXTENSION  = "blobs";
        const string BLOBS_DATA_EXTENSION               = ".dat";
        const string BLOBS_DATA_ZERO_FILE               = "blobs.dat";
        const string BLOBS_DATA_N_FILE_PREFIX           = "blobs.";

        internal const string ITEMS_FILE = "items.dat";
        internal const string MOVE_REALIZATIONS_FILE = "moverealizations.dat";
        internal const string BRANCHES_FILE = "branches.dat";
        internal const string CHANGESETS_FILE = "changesets.dat";
        internal const string LABELS_FILE = "labels.dat";
        internal const string LINKS_FILE = "links.dat";
        internal const string LINK_REALIZATIONS_FILE = "linkrealizations.dat";
        internal const string REVISION_MERGES_FILE = "revisionmerges.dat";

        // #SECURITY-INI
        const string SECURED_PATHS_FILE = "securedpaths.dat";
        // #SECURITY-END

        internal const string REFERENCES_FILE = "references.dat";
        const string REPLICATION_SOURCES_FILE = "replicationsources.dat";
        internal const string REPLICATION_LOG_FILE = "replicationlogs.dat";
        const string REPLICATION_LOG_MAPPING_FILE = "objectreplicationlogs.dat";

        /// <summary>
        /// Id files sit directly in the repository folder, with no category subfolder. The one for
        /// object ids also exists at the level of the organization 0 repositories folder.
        /// </summary>
        const string OBJECT_ID_FILE = "object.id";
        const string ACL_ID_FILE = "acl.id";
        const string CHANGESET_ID_FILE = "cset.id";
        const string SHELVE_ID_FILE = "shelve.id";

        // #CODE-REVIEW-INI
        internal const string REVIEWS_FILE = "reviews.dat";
        const string REVIEW_TITLES_FILE = "reviewtitles.dat";
        internal const string REVIEW_COMMENTS_FILE = "reviewcomments.dat";
        internal const string REVIEW_USERS_FILE = "reviewusers.dat";
        const string REVIEW_PROGRESS_FILE = "reviewprogress.dat";
        const string REVIEW_PROGRESS_DETAIL_FILE = "reviewprogressdetail.dat";
        const string REVIEW_COMMENT_SPECS_FILE = "reviewcommentspecs.dat";
        // #CODE-REVIEW-END

        const string PURGE_STORAGE_NAME = "purges";
        const string PURGE_EXTENSIONS_FILE = "extensions.dat";
        const string PURGE_PATHS_FILE = "paths.dat";
        const string PURGE_FILE_TYPES_FILE = "types.dat";
        const string PURGE_REVISIONS_FILE = "revisions.dat";
        const string PURGES_DATA_FILE = "purges.dat";

        /// <summary>
        /// The purge queues folder sits at the base path with prefix and suffix and is not per
        /// organization. Each queue name below becomes a subfolder of it.
        /// </summary>
        const string PURGE_QUEUES_FOLDER = "purgequeues";
        const string PURGE_REVISIONS_QUEUE = "runpurgequeue";
        const string PURGE_CALCULATE_REVISIONS_QUEUE = "calculaterevisionsqueue";

        const string JOB_STORAGE_NAME = "jobs";
        const string JOBS_DATA_FILE = "jobs.dat";
        const string JOB_STRINGS_FILE = "strings.dat";
        const string JOB_QUEUE_FOLDER = "jobqueue";

        /// <summary>
        /// Folder placed at the base path, prefixed and suffixed, next to the job and purge queue
        /// folders.
        /// </summary>
        const string WORKSPACES_RETENTION_QUEUE = "workspacesretentionqueue";
        const string WORKSPACES_STORAGE_NAME = "workspaces";

        const string WORKSPACESHARES_FILE = "workspaceshares.dat";
        const string WORKSPACESHARE_NAMES_FILE = "workspacesharenames.dat";

        const string WORKSPACE_UVCS_BLOB_MAPPING_FILE = "uvcsblobs.dat";
        const string WORKSPACE_UVCS_BLOB_TARGET_REPOSITORY_FILE = "uvcsreps.dat";

        /// <summary>
        /// Per-repository folder. Each connection gets its own subfolder named after its Guid, and
        /// shared connection files sit directly inside it.
        /// </summary>
        const string UVCS_CONNECTIONS_STORAGE_NAME = "uvcsconnections";
        const string UVCS_CONNECTION_METADATA_ID_FILE = "metadata.id";
        const string UVCS_CONNECTION_WORKSPACE_TREE_NAMES_FILE = "treenames.dat";
        const string UVCS_CONNECTION_WORKSPACE_TREE_FILE = "workspacetree.dat";
        const string UVCS_CONNECTION_WORKSPACE_CHANGED_TREE_FILE = "changedtree.dat";
        const string UVCS_CONNECTION_WORKSPACE_TREE_REVS_FILE = "treerevs.dat";
        const string UVCS_CONNECTION_WORKSPACE_TREE_XLINKS_FILE = "treexlinks.dat";
        const string UVCS_CONNECTION_WORKSPACE_TREE_SEIDS_FILE = "treeseids.dat";
        /// <summary>
        /// These names reuse file names from other folders (names.dat, paths.dat). They resolve
        /// inside the uvcsconnections folder, which keeps them separate.
        /// </summary>
        const string UVCS_CONNECTION_NAME_FILE = "names.dat";
        const string UVCS_CONNECTION_PATH_FILE = "paths.dat";
        const string UVCS_CONNECTION_SERVER_FILE = "servers.dat";
        const string UVCS_CONNECTION_MOUNT_POINT_ID_FILE = "mountids.dat";
        const string UVCS_CONNECTION_FULLY_CHECKED_DIRECTORY_FILE = "fullycheckeddirectories.dat";
        const string UVCS_CONNECTIONS_FILE = "uvcsconnections.dat";
        /// <summary>
        /// Subfolder inside a connection's Guid folder. It holds the tree, revision, xlink, seid,
        /// mount id and fully-checked-directory files.
        /// </summary>
        const string UVCS_CONNECTION_WORKSPACE_METADATA_SET_FOLDER = "metadataset";

        const string GIT_CONNECTIONS_FILE = "gitconnections.dat";
        const string GIT_LFS_REVISIONS_FILE = "gitlfsrevs.dat";
        const string ACCESS_TOKEN_ALLOWLIST_FILE = "allowlist.dat";
        const string ACCESS_TOKENS_FILE = "accesstokens.dat";
        const string ACCESS_TOKENS_DESCRIPTIONS_FILE = "accesstokensdescriptions.dat";

        /// <summary>
        /// Root of every non-blob path, and the folder scanned for organization and repository
        /// folders.
        /// </summary>
        string mBasePath;
        /// <summary>
        /// Root for the blobs category only. It is never null or empty after construction.
        /// </summary>
        string mBlobPath;
        /// <summary>
        /// Prepended to top-level and repository folder names. It may be null or empty, and C#
        /// string concatenation treats null as empty.
        /// </summary>
        string mPrefix;
        /// <summary>
        /// Appended to the same names as the prefix. The parsers cut exactly its length off the end
        /// of folder names.
        /// </summary>
        string mSuffix;

        public StorageFilePaths(
            string path,
            string blobPath,
            string prefix,
            string suffix)
        {
            mBasePath = path;

            // A null or empty blob path makes blobs share the base path, so blob getters never
            // build a path from an empty root.
            mBlobPath = string.IsNullOrEmpty(blobPath) ? mBasePath : blobPath;

            mPrefix = prefix;
            mSuffix = suffix;
        }

        public string GetBaseDirectory()
        {
            return mBasePath;
        }

        /// <summary>
        /// Same layout, prefix and suffix under another base folder, blobs included.
        /// </summary>
        internal StorageFilePaths WithBasePath(string basePath)
        {
            // The new base path is also passed as the blob path, so a separate blob folder
            // configured on this instance is not carried over.
            return new StorageFilePaths(basePath, basePath, mPrefix, mSuffix);
        }

        /// <summary>
        /// Returns base/&lt;prefix&gt;fileName&lt;suffix&gt;. A file found only under the bare
        /// fileName is first renamed to the decorated name, but only when a prefix or suffix is
        /// set, the decorated file is absent and no bare repositories folder exists. File.Exists is
        /// false for folders, so a folder name such as the backup schedule one never triggers the
        /// rename.
        /// </summary>
        public string GetFixedRootFilePath(string fileName)
        {
            string pathWithPrefix = Path.Combine(mBasePath,
                mPrefix + fileName + mSuffix);

            // With no prefix and no suffix the two names are identical, so there is nothing to
            // check or move.
            if (string.IsNullOrEmpty(mPrefix) && string.IsNullOrEmpty(mSuffix))
                return pathWithPrefix;

            // An existing decorated file takes precedence, and any file under the bare name is
            // left untouched.
            if (File.Exists(pathWithPrefix))
                return pathWithPrefix;

            string pathWithoutPrefix = Path.Combine(mBasePath, fileName);

            // Nothing under the bare name either, so the decorated path is returned for the caller
            // to create.
            if (!File.Exists(pathWithoutPrefix))
                return pathWithPrefix;

            string repositoriesFolder = Path.Combine(
                mBasePath, REPOSITORIES_STORAGE_NAME);

            // A bare repositories folder at this base means undecorated storage is present here.
            // The bare file is then left in place, and the decorated path is returned even though
            // nothing exists there yet.
            if (Directory.Exists(repositoriesFolder))
                return pathWithPrefix;

            // Renames the bare file to the decorated name so later calls hit the File.Exists
            // branch above. File.Move throws if the destination exists at the moment of the move.
            File.Move(pathWithoutPrefix, pathWithPrefix);

            return pathWithPrefix;
        }

        internal string GetBackupScheduleFile(DateTime utcDate)
        {
            string scheduleFile = string.Format(
                BACKUP_SCHEDULE_FILE, utcDate);
            // The file name comes from the date alone, so two calls with the same UTC day get the
            // same path whatever the time of day.
            return Path.Combine(
                mBasePath, GetBackupScheduleFolder(), scheduleFile);
        }

        internal string GetBackupScheduleFolder()
        {
            return GetFixedRootFilePath(BACKUP_SCHEDULE_STORAGE_NAME);
        }

        internal string GetOrganizationBasePath(uint orgId)
        {
            // Organization 0 maps to the base path itself. Organization 7 maps to <base>/org_7.
            if (orgId == 0)
                return mBasePath;

            return Path.Combine(mBasePath,
                GetOrganizationFolderName(orgId));
        }

        public string GetRepositoriesFile(uint orgId)
        {
            // This getter and the ones below place shared files directly in the organization's
            // prefixed repositories folder.
            return Path.Combine(GetRepositoriesDirectory(orgId), REPOSITORY_FILE);
        }

        public string GetRepositoryNamesFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), NAMES_FILE);
        }

        public string GetRepositoriesBackupFile(uint orgId, string operationId)
        {
            // Backup copies are siblings of the repository list, named
            // repositories.dat_<operationId>. With operationId "a1" that gives
            // repositories.dat_a1.
            return Path.Combine(
                GetRepositoriesDirectory(orgId),
                REPOSITORY_FILE + "_" + operationId);
        }

        internal string GetRepositoriesTriggersFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), TRIGGERS_FILE);
        }

        internal string GetServerSubscriptionsFile(uint orgId)
        {
            return Path.Combine(
                GetRepositoriesDirectory(orgId), SUBSCRIPTIONS_FILE);
        }

        internal string GetRepositorySubscriptionsFile(uint orgId, RepId repId)
        {
            // Path.Combine with a single argument returns that argument, so the result is just
            // <repository folder>/subscriptions/repositorysubscriptions.dat.
            return Path.Combine(
                GetRepositoryFilePath(
                    orgId, repId, mBasePath, mPrefix, mSuffix,
                    REPOSITORY_SUBSCRIPTION_STORAGE_NAME,
                    REPOSITORY_SUBSCRIPTIONS_FILE));
        }

        public string GetRepositoryObjectSubscriptionsFile(
            uint orgId,
            RepId repId)
        {
            return Path.Combine(
                GetRepositoryFilePath(
                    orgId,
                    repId,
                    mBasePath,
                    mPrefix,
                    mSuffix,
                    REPOSITORY_SUBSCRIPTION_STORAGE_NAME,
                    OBJECT_SUBSCRIPTIONS_FILE));
        }

        internal string GetRepositoriesAclFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), ACL_FILE);
        }

        internal string GetRepositoriesAclEntryFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), ACL_ENTRIES_FILE);
        }

        internal string GetRepositoriesAclInheritanceEntryFile(uint orgId)
        {
            return Path.Combine(
                GetRepositoriesDirectory(orgId),
                ACL_INHERITED_ENTRIES_FILE);
        }

        internal string GetRepositoriesSeidFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), SEID_FILE);
        }

        internal string GetRepositoriesInfoFile(uint orgId)
        {
            return Path.Combine(GetRepositoriesDirectory(orgId), INFO_FILE);
        }

        internal string GetRepositoriesObjectIdFile()
        {
            // Always uses organization 0, so every organization resolves to the same object id
            // file in the base-level repositories folder.
            return Path.Combine(GetRepositoriesDirectory(0), OBJECT_ID_FILE);
        }

        internal string GetRepositoriesDirectory(uint orgId)
        {
            // With prefix "p_", suffix "_s" and organization 3, this gives
            // <base>/org_3/p_repositories_s. The org folder stays undecorated, and organization 0
            // gives <base>/p_repositories_s.
            string fileName = mPrefix + REPOSITORIES_STORAGE_NAME + mSuffix;
            return orgId != 0 ?
                Path.Combine(mBasePath, GetOrganizationFolderName(orgId), fileName) :
                Path.Combine(mBasePath, fileName);
        }

        public string GetRepositoryBaseMetadataPath(uint orgId, RepId repId)
        {
            // The repository root: <base>[/org_<orgId>]/<prefix>rep_<id><suffix>. Every
            // per-repository getter except the blob ones builds on this same folder.
            return GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix);
        }

        public string GetDeletedRepositoryBaseMetadataPath(uint orgId, RepId repId)
        {
            // Same layout as the live repository folder, but with deleted_ in front of the
            // decorated folder name. GetExistingDeletedRepositoryIdsOlderThan scans for exactly
            // this shape.
            return GetDeletedRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix);
        }

        public string GetRepositoryInfoFile(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                INFO_FILE);
        }

        public string GetRepositoryInternalInfoFile(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                REPOSITORY_INTERNAL_INFO_FILE);
        }

        internal string GetRepositoryAclFile(uint orgId, RepId repId)
        {
            // The security subfolder holds the repository's ACL, ACL entry, inherited-entry, seid,
            // secured path, secured item and secured item tag files.
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, ACL_FILE);
        }

        internal string GetRepositoryAclEntryFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, ACL_ENTRIES_FILE);
        }

        internal string GetRepositoryAclInheritanceEntryFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, ACL_INHERITED_ENTRIES_FILE);
        }

        internal string GetRepositorySeidFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, SEID_FILE);
        }

        internal string GetRepositoryAttributesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, ATTRIBUTES_STORAGE_NAME, ATTRIBUTES_FILE);
        }

        internal string GetRepositoryAttributeNamesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, ATTRIBUTES_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryAttributeRealizationsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, ATTRIBUTES_STORAGE_NAME, ATTRIBUTE_REALIZATIONS_FILE);
        }

        internal string GetRepositoryAttributeRealizationValuesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, ATTRIBUTES_STORAGE_NAME, ATTRIBUTE_REALIZATION_VALUES_FILE);
        }

        internal string GetRepositoryChangesetsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CHANGESETS_STORAGE_NAME, CHANGESETS_FILE);
        }

        internal string GetRepositoryBranchesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, BRANCHES_STORAGE_NAME, BRANCHES_FILE);
        }

        internal string GetRepositoryBranchNamesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, BRANCHES_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryLabelsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, LABELS_STORAGE_NAME, LABELS_FILE);
        }

        internal string GetRepositoryLabelNamesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, LABELS_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryItemsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, ITEMS_STORAGE_NAME, ITEMS_FILE);
        }

        internal string GetRepositoryMoveRealizationsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, ITEMS_STORAGE_NAME, MOVE_REALIZATIONS_FILE);
        }

        internal string GetRepositoryRevisionsIndexFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, REVISIONS_STORAGE_NAME, REVISIONS_INDEX_FILE);
        }

        internal string GetRepositoryRevisionsDataFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, REVISIONS_STORAGE_NAME, REVISIONS_DATA_FILE);
        }

        internal string GetRepositoryRevisionsDataBackupFile(
            uint orgId,
            RepId repId,
            string backupId)
        {
            // Backup name is revisions.dat_<backupId> in the revisions folder, next to the live
            // data file.
            return GetRepositoryFilePath(orgId,
                repId,
                mBasePath,
                mPrefix,
                mSuffix,
                REVISIONS_STORAGE_NAME,
                REVISIONS_DATA_FILE + "_" + backupId);
        }

        internal string GetRepositoryLinksFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, LINKS_STORAGE_NAME, LINKS_FILE);
        }

        internal string GetRepositoryLinkNamesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, LINKS_STORAGE_NAME, NAMES_FILE);
        }

        internal string GetRepositoryLinkRealizationsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, LINKS_STORAGE_NAME, LINK_REALIZATIONS_FILE);
        }

        internal string GetRepositoryRevisionMergesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, LINKS_STORAGE_NAME, REVISION_MERGES_FILE);
        }

        public string GetRepositoryChildItemIndexFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, TREES_STORAGE_NAME, TREES_INDEX_FILE);
        }

        public string GetRepositoryChildItemDataFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, TREES_STORAGE_NAME, TREES_FILE);
        }
        public string GetRepositoryXlinkDataFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, TREES_STORAGE_NAME, XLINKS_FILE);
        }

        public string GetRepositoryItemNameFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, TREES_STORAGE_NAME, NAMES_FILE);
        }

        public string GetRepositoryBlobDataFile(uint orgId, RepId repId, uint numFile)
        {
            // File 0 keeps the bare blobs.dat name. Any other number n gets blobs.<n>.dat, so
            // numFile 3 gives blobs/blobs.3.dat under the blob root.
            if (numFile == 0)
            {
                return GetRepositoryFilePath(
                    orgId, repId, mBlobPath, mPrefix, mSuffix,
                    BLOB_STORAGE_NAME, BLOBS_DATA_ZERO_FILE);
            }

            return GetRepositoryFilePath(
                orgId, repId, mBlobPath, mPrefix, mSuffix,
                BLOB_STORAGE_NAME,
                BLOBS_DATA_N_FILE_PREFIX + numFile + BLOBS_DATA_EXTENSION);
        }

        internal uint GetRepositoryBlobDataNumFiles(uint orgId, RepId repId)
        {
            var path = Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBlobPath, mPrefix, mSuffix),
                BLOB_STORAGE_NAME);

            // Counts files matching blobs*.dat in the repository's blobs folder under the blob
            // root. Directory.GetFiles throws DirectoryNotFoundException if that folder does not
            // exist.
            var files = Directory.GetFiles(path,
                BLOBS_DATA_NAME_WITHOUT_EXTENSION + "*" + BLOBS_DATA_EXTENSION);

            var numfiles = (uint)files.Length;

            if (numfiles != 0)
                return numfiles;

            // With no matching file the count is still reported as 1, so callers never get zero.
            return 1;
        }

        public string GetRepositoryBlobIndexFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBlobPath, mPrefix, mSuffix, BLOB_STORAGE_NAME, BLOBS_INDEX_FILE);
        }

        public string GetRepositoryBlobIndexBackupFile(
            uint orgId,
            RepId repId,
            string backupId)
        {
            return GetRepositoryFilePath(
                orgId,
                repId,
                mBlobPath,
                mPrefix,
                mSuffix,
                BLOB_STORAGE_NAME,
                BLOBS_INDEX_FILE + "_" + backupId);
        }

        public string GetRepositoryPendingBlobsListFile(
            uint orgId, RepId repId, string listId)
        {
            // Each list gets its own file, pendingblobs.dat_<listId>. The listing method below
            // finds all of them with one wildcard.
            return GetRepositoryFilePath(orgId, repId, mBlobPath, mPrefix, mSuffix,
                BLOB_STORAGE_NAME, PENDING_BLOBS_LIST_FILE + "_" + listId);
        }

        public string[] ListRepositoryPendingBlobsListFiles(uint orgId, RepId repId)
        {
            // The pattern pendingblobs.dat_* returns the full paths of every list file created
            // through GetRepositoryPendingBlobsListFile for this repository, in no guaranteed
            // order.
            return Directory.GetFiles(
                Path.Combine( GetRepositoryDirectoryPath(orgId, repId, mBlobPath, mPrefix, mSuffix),
                    BLOB_STORAGE_NAME),
                PENDING_BLOBS_LIST_FILE + "_*");
        }

        internal string GetRepositoryBlobReferencesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBlobPath, mPrefix, mSuffix, BLOB_STORAGE_NAME, BLOBS_REFERENCES_FILE);
        }

        internal string GetRepositoryCollabRevisionBlobsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBlobPath, mPrefix, mSuffix, BLOB_STORAGE_NAME, COLLAB_REVISION_BLOBS_FILE);
        }

        /// <summary>
        /// This file is under the blob root, not the base path, like every other file in the blobs
        /// folder.
        /// </summary>
        public string GetRepositoryFileToUploadInfoFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBlobPath, mPrefix, mSuffix,
                BLOB_STORAGE_NAME, FILE_TO_UPLOAD_INFO_FILE);
        }

        internal string GetRepositoryReferencesFile(uint orgId, RepId repId)
        {
            // The replica subfolder holds references, replication sources, replication logs and
            // the object-to-log mapping file.
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, REPLICA_STORAGE_NAME, REFERENCES_FILE);
        }

        internal string GetRepositoryReplicationSourcesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, REPLICA_STORAGE_NAME, REPLICATION_SOURCES_FILE);
        }

        internal string GetRepositoryReplicationLogFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, REPLICA_STORAGE_NAME, REPLICATION_LOG_FILE);
        }

        // #SECURITY-INI
        internal string GetRepositorySecuredPathsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, SECURED_PATHS_FILE);
        }

        internal string GetRepositorySecuredItemsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, SECURED_ITEMS_FILE);
        }

        internal string GetRepositorySecuredItemTagsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, SECURITY_STORAGE_NAME, SECURED_ITEM_TAGS_FILE);
        }
        // #SECURITY-END

        internal string GetRepositoryReplicationLogMappingFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, REPLICA_STORAGE_NAME, REPLICATION_LOG_MAPPING_FILE);
        }

        // #CODE-REVIEW-INI
        public string GetRepositoryReviewsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEWS_FILE);
        }

        public string GetRepositoryReviewUsersFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEW_USERS_FILE);
        }

        internal string GetRepositoryReviewProgressFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEW_PROGRESS_FILE);
        }

        internal string GetRepositoryReviewProgressDetailFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEW_PROGRESS_DETAIL_FILE);
        }

        internal string GetRepositoryReviewTitlesFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEW_TITLES_FILE);
        }

        public string GetRepositoryReviewCommentsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEW_COMMENTS_FILE);
        }

        internal string GetRepositoryReviewCommentSpecsFile(uint orgId, RepId repId)
        {
            return GetRepositoryFilePath(
                orgId, repId, mBasePath, mPrefix, mSuffix, CODE_REVIEW_STORAGE_NAME, REVIEW_COMMENT_SPECS_FILE);
        }
        // #CODE-REVIEW-END

        internal string GetRepositoryObjectIdFile(uint orgId, RepId repId)
        {
            // These id files sit in the repository root, with no category subfolder between them
            // and the repository folder.
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                OBJECT_ID_FILE);
        }

        internal string GetRepositoryAclIdFile(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                ACL_ID_FILE);
        }

        internal string GetRepositoryChangesetIdFile(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                CHANGESET_ID_FILE);
        }

        internal string GetRepositoryShelveIdFile(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                SHELVE_ID_FILE);
        }

        internal string GetRepositoryDirectory(uint orgId, RepId repId)
        {
            return GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix);
        }

        internal string GetPurgeExtensionsFile(uint orgId)
        {
            return Path.Combine(GetPurgeDirectory(orgId), PURGE_EXTENSIONS_FILE);
        }

        internal string GetPurgePathsFile(uint orgId)
        {
            return Path.Combine(GetPurgeDirectory(orgId), PURGE_PATHS_FILE);
        }

        internal string GetPurgeRevisionsFile(uint orgId)
        {
            return Path.Combine(GetPurgeDirectory(orgId), PURGE_REVISIONS_FILE);
        }

        internal string GetPurgeFileTypesFile(uint orgId)
        {
            return Path.Combine(GetPurgeDirectory(orgId), PURGE_FILE_TYPES_FILE);
        }

        internal string GetPurgesFile(uint orgId)
        {
            return Path.Combine(GetPurgeDirectory(orgId), PURGES_DATA_FILE);
        }

        internal string GetPurgeDirectory(uint orgId)
        {
            // Purge metadata is per organization, inside the prefixed repositories folder. The
            // purge queue folders built by GetPurgeQueueDirectory sit at the base path instead.
            return Path.Combine(GetRepositoriesDirectory(orgId), PURGE_STORAGE_NAME);
        }

        internal string GetJobsFile(uint orgId)
        {
            return Path.Combine(GetJobDirectory(orgId), JOBS_DATA_FILE);
        }

        internal string GetJobStringsFile(uint orgId)
        {
            return Path.Combine(GetJobDirectory(orgId), JOB_STRINGS_FILE);
        }

        internal string GetJobDirectory(uint orgId)
        {
            // Job data and strings live in a jobs folder inside the organization's repositories
            // folder. The job queue folder is separate and sits at the base path.
            return Path.Combine(
                GetRepositoriesDirectory(orgId), JOB_STORAGE_NAME);
        }

        internal string GetPurgeCalculateRevisionsQueueDirectory()
        {
            return GetPurgeQueueDirectory(PURGE_CALCULATE_REVISIONS_QUEUE);
        }

        internal string GetPurgeRevisionsQueueDirectory()
        {
            return GetPurgeQueueDirectory(PURGE_REVISIONS_QUEUE);
        }

        internal string GetJobQueueDirectory()
        {
            string directoryPath = Path.Combine(
                mBasePath, mPrefix + JOB_QUEUE_FOLDER + mSuffix);
            // Directory.CreateDirectory does nothing when the folder already exists, so every call
            // returns a folder that is present on disk.
            Directory.CreateDirectory(directoryPath);

            return directoryPath;
        }

        internal string GetWorkspacesRetentionQueueDirectory()
        {
            // Unlike the job and purge queue getters, this one only builds the path and does not
            // create the folder.
            string directoryPath = Path.Combine(
                mBasePath, mPrefix + WORKSPACES_RETENTION_QUEUE + mSuffix);

            return directoryPath;
        }

        internal string GetWorkspaceSharesFile(uint orgId)
        {
            return Path.Combine(GetWorkspacesDirectory(orgId), WORKSPACESHARES_FILE);
        }

        internal string GetWorkspaceShareNamesFile(uint orgId)
        {
            return Path.Combine(GetWorkspacesDirectory(orgId), WORKSPACESHARE_NAMES_FILE);
        }

        internal string GetUvcsConnectionFolder(
            uint orgId, RepId repId, Guid connectionId)
        {
            // The connection folder is named by the Guid's default string form: lowercase hex in
            // hyphen-separated groups.
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                UVCS_CONNECTIONS_STORAGE_NAME, connectionId.ToString());
        }

        internal string GetUvcsConnectionMetadataSetFolder(
            uint orgId, RepId repId, Guid connectionId)
        {
            // The metadata set folder sits inside the connection's Guid folder, and every
            // per-connection tree file below resolves inside it.
            return Path.Combine(
                GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                    UVCS_CONNECTIONS_STORAGE_NAME, connectionId.ToString()),
                UVCS_CONNECTION_WORKSPACE_METADATA_SET_FOLDER);
        }

        internal string GetUvcsConnectionsMetadataIdFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return Path.Combine(
                GetUvcsConnectionFolder(orgId, repId, connectionId), UVCS_CONNECTION_METADATA_ID_FILE);
        }

        internal string GetUvcsConnectionsWorkspaceTreeNamesFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return Path.Combine(
                GetUvcsConnectionFolder(orgId, repId, connectionId), UVCS_CONNECTION_WORKSPACE_TREE_NAMES_FILE);
        }

        internal string GetWorkspaceUvcsBlobMappingsFile(uint orgId, RepId repId)
        {
            return GetUvcsConnectionsFilePath(
                orgId, repId, WORKSPACE_UVCS_BLOB_MAPPING_FILE);
        }

        internal string GetWorkspaceUvcsBlobTargetRepositoriesFile(uint orgId, RepId repId)
        {
            return GetUvcsConnectionsFilePath(
                orgId, repId, WORKSPACE_UVCS_BLOB_TARGET_REPOSITORY_FILE);
        }

        internal string GetUvcsConnectionsFile(uint orgId, RepId repId)
        {
            return GetUvcsConnectionsFilePath(orgId, repId, UVCS_CONNECTIONS_FILE);
        }

        internal string GetUvcsConnectionsWorkspaceTreeFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsWorkspaceTreeFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        /// <summary>
        /// The static overloads take an already-resolved metadata set folder. Callers holding any
        /// such folder can build file names without an org or repository id, and the instance
        /// overloads delegate to them.
        /// </summary>
        internal static string GetUvcsConnectionsWorkspaceTreeFile(string folder)
        {
            return Path.Combine(folder, UVCS_CONNECTION_WORKSPACE_TREE_FILE);
        }

        internal string GetUvcsConnectionsWorkspaceChangedTreeFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsWorkspaceChangedTreeFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        internal static string GetUvcsConnectionsWorkspaceChangedTreeFile(string folder)
        {
            return Path.Combine(folder,UVCS_CONNECTION_WORKSPACE_CHANGED_TREE_FILE);
        }

        internal string GetUvcsConnectionsWorkspaceTreeRevsFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsWorkspaceTreeRevsFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        internal static string GetUvcsConnectionsWorkspaceTreeRevsFile(string folder)
        {
            return Path.Combine(folder, UVCS_CONNECTION_WORKSPACE_TREE_REVS_FILE);
        }

        internal string GetUvcsConnectionsWorkspaceTreeXlinksFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsWorkspaceTreeXlinksFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        internal static string GetUvcsConnectionsWorkspaceTreeXlinksFile(string folder)
        {
            return Path.Combine(folder, UVCS_CONNECTION_WORKSPACE_TREE_XLINKS_FILE);
        }

        internal string GetUvcsConnectionsWorkspaceTreeSeidsFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsWorkspaceTreeSeidsFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        internal static string GetUvcsConnectionsWorkspaceTreeSeidsFile(string folder)
        {
            return Path.Combine(folder, UVCS_CONNECTION_WORKSPACE_TREE_SEIDS_FILE);
        }

        internal string GetUvcsConnectionsMountPointIdsFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsMountPointIdsFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        internal static string GetUvcsConnectionsMountPointIdsFile(string folder)
        {
            return Path.Combine(
                folder, UVCS_CONNECTION_MOUNT_POINT_ID_FILE);
        }

        internal string GetUvcsConnectionsFullyCheckedDirectoriesFile(
            uint orgId, RepId repId, Guid connectionId)
        {
            return GetUvcsConnectionsFullyCheckedDirectoriesFile(
                GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId));
        }

        internal static string GetUvcsConnectionsFullyCheckedDirectoriesFile(string folder)
        {
            return Path.Combine(
                folder, UVCS_CONNECTION_FULLY_CHECKED_DIRECTORY_FILE);
        }

        internal string GetUvcsConnectionNamesFile(uint orgId, RepId repId)
        {
            return GetUvcsConnectionsFilePath(orgId, repId, UVCS_CONNECTION_NAME_FILE);
        }

        internal string GetUvcsConnectionPathsFile(uint orgId, RepId repId)
        {
            return GetUvcsConnectionsFilePath(orgId, repId, UVCS_CONNECTION_PATH_FILE);
        }

        internal string GetUvcsConnectionServersFile(uint orgId, RepId repId)
        {
            return GetUvcsConnectionsFilePath(orgId, repId, UVCS_CONNECTION_SERVER_FILE);
        }

        internal string GetGitConnectionsFile(uint orgId, RepId repId)
        {
            // Git connection and LFS revision files sit in the repository root, with no category
            // subfolder.
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                    GIT_CONNECTIONS_FILE);
        }

        internal string GetGitLfsRevisionsFile(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetRepositoryDirectoryPath(orgId, repId, mBasePath, mPrefix, mSuffix),
                    GIT_LFS_REVISIONS_FILE);
        }

        internal string GetAccessTokensDirectory(uint orgId)
        {
            // The access tokens folder is inside the organization's prefixed repositories folder.
            // The allowlist, token and description files all resolve inside it.
            return Path.Combine(
                GetRepositoriesDirectory(orgId), ACCESS_TOKENS_STORAGE_NAME);
        }

        internal string GetAccessTokenAllowlistFile(uint orgId)
        {
            return Path.Combine(
                GetAccessTokensDirectory(orgId), ACCESS_TOKEN_ALLOWLIST_FILE);
        }

        internal string GetAccessTokensFile(uint orgId)
        {
            return Path.Combine(
                GetAccessTokensDirectory(orgId), ACCESS_TOKENS_FILE);
        }

        internal string GetAccessTokensDescriptionsFile(uint orgId)
        {
            return Path.Combine(
                GetAccessTokensDirectory(orgId), ACCESS_TOKENS_DESCRIPTIONS_FILE);
        }

        string GetUvcsConnectionsFilePath(
            uint orgId, RepId repId, string fileName)
        {
            // Shared connection files sit directly in the repository's uvcsconnections folder,
            // above the per-connection Guid folders.
            return GetRepositoryFilePath(orgId, repId, mBasePath, mPrefix, mSuffix,
                UVCS_CONNECTIONS_STORAGE_NAME, fileName);
        }

        string GetWorkspacesDirectory(uint orgId)
        {
            return Path.Combine(
                GetRepositoriesDirectory(orgId),
                WORKSPACES_STORAGE_NAME);
        }

        string GetPurgeQueueDirectory(string queueName)
        {
            // With prefix "p_" and suffix "_s", the run-purge queue resolves to
            // <base>/p_purgequeues_s/runpurgequeue.
            string basePath = Path.Combine(
                mBasePath, mPrefix + PURGE_QUEUES_FOLDER + mSuffix);
            string directoryPath = Path.Combine(basePath, queueName);
            // Creates the queue folder and any missing parents, so callers can write into it at
            // once.
            Directory.CreateDirectory(directoryPath);

            return directoryPath;
        }

        internal HashSet<uint> GetExistingOrganizationIdsOlderThan(
            DateTime maxCreationUtcTime)
        {
            var basePathDirectory = new DirectoryInfo(mBasePath);

            // A missing base folder gives an empty set rather than an exception.
            if (!basePathDirectory.Exists)
                return [];

            var organizationIds = new HashSet<uint>();

            // Only bare org_* folders are matched, without prefix or suffix, because organization
            // folders are never decorated.
            foreach (var orgDirectory in basePathDirectory.GetDirectories(ORG_STORAGE_NAME + "*"))
            {
                // The cutoff is exclusive, so a folder created exactly at maxCreationUtcTime is
                // skipped.
                if (orgDirectory.CreationTimeUtc >= maxCreationUtcTime)
                    continue;

                // The text after org_ must parse as an unsigned integer. org_12 yields 12, while a
                // name such as org_x is skipped.
                if (!uint.TryParse(orgDirectory.Name.Substring(ORG_STORAGE_NAME.Length), out var organizationId))
                    continue;

                organizationIds.Add(organizationId);
            }

            return organizationIds;
        }

        internal HashSet<RepId> GetExistingRepositoryIdsOlderThan(
            uint orgId,
            DateTime maxCreationUtcTime)
        {
            return GetRepositoryIdsOlderThan(
                orgId,
                maxCreationUtcTime,
                mBasePath,
                mPrefix,
                mSuffix);
        }

        internal HashSet<RepId> GetExistingDeletedRepositoryIdsOlderThan(
            uint orgId,
            DateTime maxCreationUtcTime)
        {
            // deleted_ goes before the prefix, matching GetDeletedRepositoryDirectoryPath. With
            // prefix "p_", the scan matches deleted_p_rep_*.
            return GetRepositoryIdsOlderThan(
                orgId,
                maxCreationUtcTime,
                mBasePath,
                DELETED_REP_STORAGE_NAME + mPrefix,
                mSuffix);
        }

        static HashSet<RepId> GetRepositoryIdsOlderThan(
            uint orgId,
            DateTime maxCreationUtcTime,
            string basePath,
            string prefix,
            string suffix)
        {
            // Scans "org_<orgId>" under the base path, or the base path itself for org 0. A
            // missing folder yields an empty set.
            var directory = orgId != 0 ?
                new DirectoryInfo(Path.Combine(basePath, GetOrganizationFolderName(orgId))) :
                new DirectoryInfo(basePath);

            if (!directory.Exists)
                return [];

            var repositoryIds = new HashSet<RepId>();

            // Only the start of each name is matched by the search pattern. The suffix is not
            // compared, and its length is just cut off the end.
            var repStorageWithPrefix = prefix + REP_STORAGE_NAME;

            // A null suffix counts as length 0, so a missing suffix removes nothing from the end
            // of the name.
            int suffixLength = string.IsNullOrEmpty(suffix) ? 0 : suffix.Length;

            foreach (var repDirectory in
                     directory.GetDirectories(repStorageWithPrefix + "*"))
            {
                if (repDirectory.CreationTimeUtc >= maxCreationUtcTime)
                    continue;

                // Takes the text between the decorated rep_ marker and the suffix. For p_rep_42_s
                // with prefix "p_" and suffix "_s", the marker p_rep_ has 6 characters and the
                // suffix 2, so 10 minus 8 leaves the 2 characters "42".
                var repIdString = repDirectory.Name
                    .AsSpan()
                    .Slice(repStorageWithPrefix.Length,
                        repDirectory.Name.Length - (repStorageWithPrefix.Length + suffixLength));

                // Folders whose middle part does not parse as a repository id are skipped rather
                // than reported.
                if (!RepIdParser.TryParse(repIdString, out RepId repId))
                    continue;

                repositoryIds.Add(repId);
            }

            return repositoryIds;
        }

        internal static string GetRepositoryDirectoryName(RepId repId, string prefix, string suffix)
        {
            // A nonzero DeprecatedModuleId adds an underscore and that value after the id. Id 42
            // with module 3, no prefix and no suffix gives rep_42_3, while module 0 gives rep_42.
            if (repId.DeprecatedModuleId != 0)
                return $"{prefix}{REP_STORAGE_NAME}{repId.Id}_{repId.DeprecatedModuleId}{suffix}";

            return $"{prefix}{REP_STORAGE_NAME}{repId.Id}{suffix}";
        }

        static string GetRepositoryFilePath(
            uint orgId,
            RepId repId,
            string basePath,
            string prefix,
            string suffix,
            string folder,
            string file)
        {
            return Path.Combine(
                Path.Combine(
                    GetRepositoryDirectoryPath(orgId,
                        repId,
                        basePath,
                        prefix,
                        suffix),
                    folder),
                file);
        }

        static string GetRepositoryDirectoryPath(
            uint orgId,
            RepId repId,
            string basePath,
            string prefix,
            string suffix)
        {
            // The organization folder stays undecorated and only the repository folder name
            // carries the prefix and suffix. For example, org 3 and repository 42 give
            // <base>/org_3/p_rep_42_s.
            string fileName = GetRepositoryDirectoryName(repId, prefix, suffix);

            return orgId != 0 ?
                Path.Combine(basePath, GetOrganizationFolderName(orgId), fileName) :
                Path.Combine(basePath, fileName);
        }

        internal static RepId GetRepIdFromDirectoryName(
            string directoryName,
            string prefix = "",
            string suffix = "")
        {
            // Names that do not start with <prefix>rep_ return RepId.Invalid without parsing.
            if (!directoryName.StartsWith(prefix + REP_STORAGE_NAME))
                return RepId.Invalid;

            // The range runs from just after <prefix>rep_ to suffix.Length characters before the
            // end. The suffix characters are dropped without being compared, so with the default
            // empty prefix and suffix, rep_42 parses "42".
            if (!RepIdParser.TryParse(
                    directoryName
                        .AsSpan()[new Range(prefix.Length + REP_STORAGE_NAME.Length, new Index(suffix.Length, true))],
                    out var repId))
                return RepId.Invalid;

            return repId;
        }

        static string GetDeletedRepositoryDirectoryPath(
            uint orgId,
            RepId repId,
            string basePath,
            string prefix,
            string suffix)
        {
            // deleted_ is added outside the decorated name, so the prefix and suffix stay in the
            // same relative place as in the live folder name.
            var fileName = DELETED_REP_STORAGE_NAME + GetRepositoryDirectoryName(repId, prefix, suffix);

            return orgId != 0 ?
                Path.Combine(basePath, GetOrganizationFolderName(orgId), fileName) :
                Path.Combine(basePath, fileName);
        }

        static string GetOrganizationFolderName(uint orgId)
        {
            // Uses the plain decimal form of the id with no padding, so organization 7 is org_7.
            // The scan in GetExistingOrganizationIdsOlderThan parses this form back.
            return ORG_STORAGE_NAME + orgId.ToString();
        }
    }
}
