/*
 * Maps server, organization and repository objects to paths under a folder shared by several
 * server instances, and keeps one process-wide current instance. Build picks the share folder,
 * which is either an explicit path or a share folder next to the Jet folder with a fallback to the
 * storage folder, stores it as the current instance and returns it. Get then serves that instance.
 * Paths nest as share, then an optional org_N folder, then prefix plus folder name plus suffix,
 * where the folder name is rep_ plus the id, or repositories for RepId.Invalid. Many getters
 * create the target directory before returning its path.
 */
using System;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Server.Configuration;

namespace Codice.CM.Server
{
    public class ShareFolder
    {
        /// <summary>
        /// Creates jet and share subfolders under path and uses no prefix or suffix. Unlike Build,
        /// it does not store the result as the current instance, so call Set if Get must return it.
        /// </summary>
        public static ShareFolder BuildForTesting(string path)
        {
            string jetPath = Path.Combine(path, "jet");
            string shareFolder = Path.Combine(path, SHARE_FOLDER);

            EnsureDirectoryExists.Create(jetPath);
            EnsureDirectoryExists.Create(shareFolder);

            return new ShareFolder(jetPath, shareFolder, string.Empty, string.Empty);
        }

        /// <summary>
        /// A non-empty sharePath is used as given; otherwise the share is placed next to the Jet
        /// folder. Both branches also make the result the current instance.
        /// </summary>
        public static ShareFolder Build(
            string jetPath, string sharePath, string prefix, string suffix)
        {
            if (!string.IsNullOrEmpty(sharePath))
                return BuildFromSpecificPath(
                    jetPath, sharePath, prefix, suffix);

            return BuildFromJetPath(
                jetPath, prefix, suffix);
        }

        public static void Set(ShareFolder shareFolder)
        {
            mInstance = shareFolder;
        }

        /// <summary>
        /// Throws until Build or Set has run; no instance is ever created lazily.
        /// </summary>
        public static ShareFolder Get()
        {
            if (mInstance == null)
                throw new Exception(
                    "The multi-instance shared storage was not initialized. " +
                    "The IsMultiInstanceServer (server.conf) setting only works with the Jet backend.");

            return mInstance;
        }

        /// <summary>
        /// Like Get().GetRootShareFolder(), but returns null instead of throwing when there is no
        /// instance.
        /// </summary>
        public static string GetConfiguredRootSharedFolderForTesting()
        {
            if (mInstance == null)
                return null;

            return Get().GetRootShareFolder();
        }

        ShareFolder(
            string jetPath, string sharedFolder, string prefix, string suffix)
        {
            mJetPath = jetPath;
            mPrefix = prefix;
            mSuffix = suffix;
            mShareFolder = sharedFolder;
        }

        public string GetEditionControlPathFromJetFilePath(string path)
        {
            return GetControlPathFromJetFilePath(path, EDITION_EXT);
        }

        public string GetLastWriteControlPathFromJetFilePath(string path)
        {
            return GetControlPathFromJetFilePath(path, LAST_WRITE_EXT);
        }

        /// <summary>
        /// Mirrors a Jet file under the share's lock folder. On Unix, with Jet path /jet, share /sh
        /// and path /jet/db1/sub/f, the parts are /db1 and /sub/f, which gives
        /// /sh/db1/lock/sub/f.lck. The parent folder, here /sh/db1/lock/sub, is created; the file
        /// is not.
        /// </summary>
        public string GetLockPathFromJetFilePath(string path)
        {
            SharePathParts shareParts = GetSharePathPartsFromJetRep(path);

            string retVal = Path.Combine(
                shareParts.BasePath,
                LOCK_FOLDER) + shareParts.RelativePath + LOCK_EXT;
            EnsureDirectoryExists.Create(Path.GetDirectoryName(retVal));

            return retVal;
        }

        /// <summary>
        /// Organization 0 with RepId.Invalid resolves to
        /// share/&lt;prefix&gt;repositories&lt;suffix&gt;/lock/name.lck.
        /// </summary>
        public string GetServerLockPathForObject(string name)
        {
            return GetLockPathForRepObject(0, RepId.Invalid, name);
        }

        public string GetOrganizationLockPathForObject(uint orgId, string name)
        {
            return GetLockPathForRepObject(orgId, RepId.Invalid, name);
        }

        /// <summary>
        /// For example, organization 2 gives
        /// share/org_2/&lt;prefix&gt;rep_&lt;id&gt;&lt;suffix&gt;/lock/name.lck. The lock folder is
        /// created if missing; the lock file is not.
        /// </summary>
        public string GetLockPathForRepObject(uint orgId, RepId repId, string name)
        {
            string lockFolder = Path.Combine(
                GetRepositoryShareFolder(orgId, repId), LOCK_FOLDER);

            EnsureDirectoryExists.Create(lockFolder);

            return Path.Combine(lockFolder, name) + LOCK_EXT;
        }

        public string GetControlPathForCache(uint orgId, string name)
        {
            return GetControlPathForRepCache(orgId, RepId.Invalid, name);
        }

        /// <summary>
        /// Cache control files go under control/cache inside the repository folder, which is
        /// created first.
        /// </summary>
        public string GetControlPathForRepCache(uint orgId, RepId repId, string name)
        {
            string path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId), CONTROL_FOLDER, CACHE_FOLDER);
            EnsureDirectoryExists.Create(path);

            return Path.Combine(path, name);
        }

        /// <summary>
        /// Here prefix and suffix wrap the data folder itself, whereas GetDataPathForOrganization
        /// uses a plain data folder under the organization folder. For organization 0 the two paths
        /// match only when prefix and suffix are empty.
        /// </summary>
        public string GetServerDataPath(string fileName)
        {
            return Path.Combine(
                GetBaseFolder(mShareFolder, DATA_FOLDER),
                fileName);
        }

        public string GetDataPathForOrganization(uint orgId, string fileName)
        {
            string path = Path.Combine(
                GetFolderPathForOrganization(orgId, mShareFolder),
                DATA_FOLDER);
            EnsureDirectoryExists.Create(path);

            return Path.Combine(path, fileName);
        }

        public string GetDataPathForRepObject(uint orgId, RepId repId, string fileName)
        {
            string path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId),
                DATA_FOLDER);
            EnsureDirectoryExists.Create(path);

            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Scans the folders directly under the organization folder in the order the file system
        /// lists them. It stops at the first folder whose data subfolder holds a match for
        /// fileName, which GetFiles also treats as a wildcard pattern. A repositories folder yields
        /// true with RepId.Invalid. A rep_ folder yields true only if its id parses to a valid
        /// RepId. Folders lacking the prefix or suffix are skipped, and a false result leaves repId
        /// as RepId.Invalid.
        /// </summary>
        public bool TryGetFirstRepIdInDataPath(uint orgId, string fileName, out RepId repId)
        {
            repId = RepId.Invalid;

            DirectoryInfo orgFolder = new DirectoryInfo(
                GetFolderPathForOrganization(orgId, mShareFolder));

            foreach (DirectoryInfo repDir in orgFolder.GetDirectories())
            {
                DirectoryInfo repDirectoryData =
                    repDir.GetDirectories(DATA_FOLDER).FirstOrDefault();
                if (repDirectoryData == null)
                    continue;

                FileInfo[] files = repDirectoryData.GetFiles(fileName);
                if (files.Length == 0)
                    continue;

                string repFolderName = GetCleanRepositoryFolderName(repDir, mPrefix, mSuffix);
                if (repFolderName == null)
                    continue;

                if (repFolderName.Equals(REPOSITORIES_FOLDER))
                {
                    repId = RepId.Invalid;
                    return true;
                }

                if (repFolderName.StartsWith(REP_FOLDER))
                {
                    repId = RepIdFromString.Get(repFolderName.Substring(REP_FOLDER.Length));

                    if (!repId.Equals(RepId.Invalid))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strips the prefix, then the suffix, and returns null if either is set but absent. With
        /// prefix p_ and suffix _s, p_rep_7_s becomes rep_7, while rep_7 alone returns null.
        /// </summary>
        static string GetCleanRepositoryFolderName(
            DirectoryInfo repDir, string prefix, string suffix)
        {
            string folderName = repDir.Name;
            if (!string.IsNullOrEmpty(prefix))
            {
                if (!folderName.StartsWith(prefix))
                    return null;

                folderName = folderName.Substring(prefix.Length);
            }

            if (!string.IsNullOrEmpty(suffix))
            {
                if (!folderName.EndsWith(suffix))
                    return null;

                folderName = folderName.Substring(0, folderName.Length - suffix.Length);
            }

            return folderName;
        }

        public string GetRootShareFolder()
        {
            return mShareFolder;
        }

        /// <summary>
        /// Only builds the path; unlike the data, lock and control helpers, it creates nothing.
        /// </summary>
        public string GetRepositoryShareFolder(uint orgId, RepId repId)
        {
            return Path.Combine(
                GetFolderPathForOrganization(orgId, mShareFolder),
                GetFolderNameFromRepId(repId));
        }

        public string GetConfigFolder()
        {
            return GetBaseFolder(mShareFolder, CONF_FOLDER);
        }

        public string GetRunFolder()
        {
            return GetBaseFolder(mShareFolder, RUN_FOLDER);
        }

        public string GetTransactionFolder(uint orgId, RepId repId)
        {
            string path = Path.Combine(
                GetRepositoryShareFolder(orgId, repId), DATA_FOLDER, TRANSACTION_FOLDER);
            EnsureDirectoryExists.Create(path);

            return path;
        }

        string GetControlPathFromJetFilePath(string path, string extension)
        {
            SharePathParts shareParts = GetSharePathPartsFromJetRep(path);

            string retVal = Path.Combine(
                    shareParts.BasePath,
                    CONTROL_FOLDER) + shareParts.RelativePath + extension;
            EnsureDirectoryExists.Create(Path.GetDirectoryName(retVal));

            return retVal;
        }

        string GetFolderNameFromRepId(RepId repId)
        {
            return (mPrefix + GetRawFolderNameFromRepId(repId) + mSuffix);
        }

        /// <summary>
        /// Organization 0 maps to the share root itself; any other id gets an org_&lt;id&gt;
        /// subfolder.
        /// </summary>
        static string GetFolderPathForOrganization(uint orgId, string path)
        {
            if (orgId == 0)
                return path;

            return Path.Combine(path, ORGANIZATION_PREFIX + orgId);
        }

        /// <summary>
        /// Splits a Jet file path into the folders that identify its owner and the rest. After the
        /// Jet prefix is removed, the first segment becomes the base under the share, together with
        /// a second segment when the first starts with org_ (a case-sensitive check). For
        /// /jet/org_3/db1/sub/f this gives base /sh/org_3/db1 and relative path /sub/f. The path
        /// must start with the Jet path and have a separator after those segments; otherwise
        /// IndexOf returns -1 and Substring throws.
        /// </summary>
        SharePathParts GetSharePathPartsFromJetRep(string path)
        {
            path = path.Substring(mJetPath.Length);

            int idx = path.IndexOf(Path.DirectorySeparatorChar, 1);

            if (string.Compare(path, 1, ORGANIZATION_PREFIX, 0,
                ORGANIZATION_PREFIX.Length, false) == 0)
                idx = path.IndexOf(Path.DirectorySeparatorChar, idx + 1);

            SharePathParts shareParts = new SharePathParts();
            shareParts.RelativePath = path.Substring(idx);
            string basePath = path.Substring(0, idx);
            shareParts.BasePath = mShareFolder + basePath;

            return shareParts;
        }

        string GetBaseFolder(string basePath, string name)
        {
            string folderPath = Path.Combine(basePath, mPrefix + name + mSuffix);
            EnsureDirectoryExists.Create(folderPath);

            return folderPath;
        }

        /// <summary>
        /// RepId.Invalid stands for the common repositories folder; any other id gives rep_
        /// followed by its string form.
        /// </summary>
        static string GetRawFolderNameFromRepId(RepId repId)
        {
            if (repId.Equals(RepId.Invalid))
                return REPOSITORIES_FOLDER;

            return REP_FOLDER + repId.ToString();
        }

        /// <summary>
        /// Places the share beside the Jet folder: /data/jet/ is trimmed to /data/jet, whose parent
        /// gives /data/share. If that folder cannot be created, the share moves to the storage
        /// folder. A failure there propagates to the caller.
        /// </summary>
        static ShareFolder BuildFromJetPath(
            string jetPath, string prefix, string suffix)
        {
            jetPath = GetCleanJetPath(jetPath);

            string jetBasePath = Path.GetDirectoryName(jetPath);
            string shareFullPath = Path.Combine(jetBasePath, SHARE_FOLDER);

            try
            {
                EnsureDirectoryExists.Create(shareFullPath);
            }
            catch
            {
                shareFullPath = Path.Combine(
                    ServerPath.GetStorageFolder(), SHARE_FOLDER);
                EnsureDirectoryExists.Create(shareFullPath);
            }

            mInstance = new ShareFolder(jetPath, shareFullPath, prefix, suffix);
            return mInstance;
        }

        static ShareFolder BuildFromSpecificPath(
            string jetPath, string sharePath, string prefix, string suffix)
        {
            EnsureDirectoryExists.Create(sharePath);

            jetPath = GetCleanJetPath(jetPath);

            mInstance = new ShareFolder(
                jetPath, sharePath, prefix, suffix);
            return mInstance;
        }

        /// <summary>
        /// Removes one trailing separator but leaves a bare root separator alone. Without this,
        /// GetDirectoryName of /data/jet/ would return /data/jet, which would put the share inside
        /// the Jet folder. Jet file paths are also cut at this path's length later.
        /// </summary>
        static string GetCleanJetPath(string jetPath)
        {
            if (jetPath == SEPARATOR_STRING)
                return jetPath;

            if (!jetPath.EndsWith(SEPARATOR_STRING))
                return jetPath;

            return jetPath.Substring(0, jetPath.Length - 1);
        }

        const string CONTROL_FOLDER = "control";
        const string LOCK_FOLDER = "lock";
        const string DATA_FOLDER = "data";
        const string CONF_FOLDER = "config";
        const string RUN_FOLDER = "run";
        const string REPOSITORIES_FOLDER = "repositories";
        const string REP_FOLDER = "rep_";
        const string LOCK_EXT = ".lck";
        const string EDITION_EXT = ".edition";
        const string LAST_WRITE_EXT = ".lastwrite";
        const string CACHE_FOLDER = "cache";
        const string TRANSACTION_FOLDER = "transaction";
        const string SHARE_FOLDER = "share";
        const string ORGANIZATION_PREFIX = "org_";

        static readonly string SEPARATOR_STRING = Path.DirectorySeparatorChar.ToString();
        string mJetPath;
        string mShareFolder;
        string mPrefix;
        string mSuffix;

        /// <summary>
        /// volatile makes an instance published by Build or Set visible to other threads without
        /// locking; each call overwrites it, so the last one wins.
        /// </summary>
        static volatile ShareFolder mInstance = null;
        /// <summary>
        /// BasePath is the share folder plus the owner segments of a Jet path; RelativePath is the
        /// remainder and starts with a separator.
        /// </summary>
        struct SharePathParts
        {
            internal string BasePath;
            internal string RelativePath;
        }
    }
}
