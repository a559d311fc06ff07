/*
 * Keeps, for each repository, a stored list of Unity projects, each with a root path, editor
 * version, cloud project id and encryption flag, keyed by the changeset-zero object id.
 * GetUnityProjects first tries that stored list, then migrates the legacy single-project values,
 * and otherwise scans the main branch head tree breadth-first for ProjectSettings directories that
 * hold both ProjectVersion.txt and ProjectSettings.asset. UpateUnityProjectSettingsFromCheckin
 * walks the changed tree of a main-branch checkin and applies each added, copied, deleted, moved
 * or modified ProjectSettings directory, and each moved or deleted ancestor, to that list before
 * saving it. If the update fails it clears the stored list instead. Revision contents are read
 * through GetSettingFromDB, and an encryption-needed error marks a project encrypted rather than
 * failing the whole operation. A parent-node cache, filled as directories are visited, lets full
 * paths be rebuilt from nodes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils.Buffers;
using Codice.Utils;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.UnityProject
{
    static class UnityProjectSettings
    {
        /// <summary>
        /// The legacy storage holds single values. Finding this one in either value means no
        /// project, and the caller falls through to a fresh scan.
        /// </summary>
        internal const string LEGACY_NO_UNITY_PROJECT_CACHED_VALUE = "::NONE::";
        /// <summary>
        /// Finding this one in either legacy value produces a project flagged encrypted, with no
        /// version or id.
        /// </summary>
        internal const string LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE = "::UNKNOWN::";

        /// <summary>
        /// Matched case-insensitively. The project root is the parent of this directory, not the
        /// directory itself.
        /// </summary>
        const string ProjectSettingsDir = "ProjectSettings";
        /// <summary>
        /// A new project is recognised only when both of these files are present. This file
        /// supplies the editor version and the asset file supplies the cloud project id.
        /// </summary>
        const string ProjectVersionTxt = "ProjectVersion.txt";
        const string ProjectSettingsAsset = "ProjectSettings.asset";
        /// <summary>
        /// The KeyMessage of the CmException raised when a revision cannot be read without
        /// server-side encryption. The catch filters below test for it to flag a project encrypted,
        /// and let every other error propagate.
        /// </summary>
        const string ServerEncryptionNeededKey = "SERVER_ENCRYPTION_NEEDED";

        /// <summary>
        /// Reads the stored list only. There is no legacy fallback and no tree scan, so a miss here
        /// just returns false.
        /// </summary>
        internal static bool TryGetCachedUnityProjects(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            out List<UnityProjectInfo> unityProjects)
        {
            return UnityProjectSettingsStorage.TryGetUnityProjects(
                orgId,
                repId,
                csetZeroObjId,
                out unityProjects);
        }

        /// <summary>
        /// Resolves the list in a fixed order: stored value, then legacy migration, then a scan of
        /// the main branch head. In readonlyMode nothing is written, so the same work repeats on
        /// the next call. The result is never null.
        /// </summary>
        internal static List<UnityProjectInfo> GetUnityProjects(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            SEID author,
            Guid trId,
            bool readonlyMode,
            SEID user)
        {
            if (UnityProjectSettingsStorage.TryGetUnityProjects(
                orgId,
                repId,
                csetZeroObjId,
                out List<UnityProjectInfo> projects))
            {
                // A stored entry may hold a null list; callers still get an empty, non-null list.
                return projects ?? new List<UnityProjectInfo>(0);
            }

            if (TryGetUnityProjectsFromLegacySettings(
                orgId,
                repId,
                csetZeroObjId,
                author,
                trId,
                readonlyMode,
                out projects))
            {
                return projects ?? new List<UnityProjectInfo>(0);
            }

            // Only the main branch is scanned, so projects that exist only on other branches are
            // not listed.
            BranchInfo mainBranch = DataQueryFactory.Get().
                GetBranchInfoFromGuid(orgId, repId, InternalGuids.MainBranch, trId);

            // With no main branch, or a head of 0 or -1, there is no tree to scan. An empty list
            // is still cached, unless in readonlyMode, so later calls are answered from storage.
            if (mainBranch == null || mainBranch.Changeset == 0L
                || mainBranch.Changeset == -1L)
            {
                projects = new List<UnityProjectInfo>(0);

                if (readonlyMode)
                    return projects;

                UnityProjectSettingsStorage.SaveUnityProjects(
                    orgId,
                    repId,
                    csetZeroObjId,
                    projects,
                    author,
                    trId);
                return projects;
            }

            TreeNode headTree = DataQueryFactory.Get().GetChangesetTree(
                orgId,
                repId,
                mainBranch.Changeset,
                false,
                "/",
                trId);

            // Storage is checked again after the tree load. If a list was saved while the tree was
            // being read, that list is returned and the scan is skipped.
            if (UnityProjectSettingsStorage.TryGetUnityProjects(
                orgId,
                repId,
                csetZeroObjId,
                out projects))
            {
                return projects ?? new List<UnityProjectInfo>(0);
            }

            projects = GetUnityProjectsFromTree(orgId, repId, headTree, user);

            if (readonlyMode)
                return projects;

            // The computed list is saved under the caller's transaction so that the next call
            // returns it directly.
            UnityProjectSettingsStorage.SaveUnityProjects(
                orgId,
                repId,
                csetZeroObjId,
                projects,
                author,
                trId);
            return projects;
        }

        /// <summary>
        /// Dispatches on the change status of a ProjectSettings directory. It returns false only
        /// when the updated or moved paths need fullCiResultTree and it is null. Any other status
        /// throws, and the checkin catch then clears the stored settings.
        /// </summary>
        static bool UpdateUnityProjectForProjectSettingDir(
            uint orgId,
            RepId repId,
            ChangedNode parent,
            ChangedNode projectSettingsDir,
            TreeNode fullCiResultTree,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects,
            SEID user)
        {
            if (projectSettingsDir.Normal)
                return UpdateUnityProjectForUpdatedProjectSettingDir(
                    orgId,
                    repId,
                    parent,
                    projectSettingsDir,
                    fullCiResultTree,
                    parentNodeCache,
                    unityProjects,
                    user);

            if (projectSettingsDir.Added || projectSettingsDir.Copied)
            {
                UpdateUnityProjectForNewProjectSettingDir(
                    orgId,
                    repId,
                    parent,
                    projectSettingsDir,
                    parentNodeCache,
                    unityProjects,
                    user);
                return true;
            }

            if (projectSettingsDir.Deleted)
            {
                UpdateUnityProjectForDeletedProjectSettingDir(
                    parent,
                    parentNodeCache,
                    unityProjects);
                return true;
            }

            if (projectSettingsDir.MovedDst)
                return UpdateUnityProjectForMovedProjectSettingDir(
                    orgId,
                    repId,
                    parent,
                    projectSettingsDir,
                    fullCiResultTree,
                    parentNodeCache,
                    unityProjects,
                    user);

            throw new NotSupportedException(
                $"Not supported changed type {projectSettingsDir.Status} for " +
                $"'{GetNodePath.GetFullCmPath(projectSettingsDir, parentNodeCache)}'.");
        }

        /// <summary>
        /// The changed tree lists only changed children. So a missing ProjectVersion.txt or
        /// ProjectSettings.asset child means the file is unchanged, unless a Deleted or MovedSrc
        /// entry with that name shows it left the directory. Example: only ProjectSettings.asset
        /// edited under /Game/ProjectSettings for a known "/Game" project, so just ProjectId is
        /// re-read.
        /// </summary>
        static bool UpdateUnityProjectForUpdatedProjectSettingDir(
            uint orgId,
            RepId repId,
            ChangedNode parent,
            ChangedNode projectSettingsDir,
            TreeNode fullCiResultTree,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects,
            SEID user)
        {
            // No changed children means neither settings file changed, so the existing entry stays
            // valid.
            if (!projectSettingsDir.HasChildren)
                return true;

            string projectPath = GetNodePath.GetFullCmPath(parent, parentNodeCache);

            ChangedNode projectVersionFile =
                FindChangedNode.GetChildByName(
                    projectSettingsDir,
                    ProjectVersionTxt,
                    StringComparison.OrdinalIgnoreCase);
            if (projectVersionFile == null)
            {
                // Losing either settings file makes the directory no longer a complete project, so
                // its entry is dropped.
                if (IsFileMovedSrcOrDeleted(ProjectVersionTxt, projectSettingsDir))
                {
                    DeleteUnityProjectByPath(projectPath, unityProjects);
                    return true;
                }
            }


            ChangedNode projectSettingsFile =
                FindChangedNode.GetChildByName(
                    projectSettingsDir,
                    ProjectSettingsAsset,
                    StringComparison.OrdinalIgnoreCase);
            if (projectSettingsFile == null)
            {
                if (IsFileMovedSrcOrDeleted(ProjectSettingsAsset, projectSettingsDir))
                {
                    DeleteUnityProjectByPath(projectPath, unityProjects);
                    return true;
                }
            }

            // Neither file is among the changes and neither left, so nothing about this project
            // needs updating.
            if (projectSettingsFile == null && projectVersionFile == null)
                return true;

            // Check if the project does not already exists
            UnityProjectInfo unityProject = unityProjects.Find(
                p => p.RootPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));

            if (unityProject == null)
            {
                // The project is unknown and only one file changed. The unchanged one exists only
                // in the full result tree, so both files are read from there. Returning false
                // tells the caller that tree was needed but missing.
                if (projectSettingsFile == null || projectVersionFile == null)
                {
                    if (fullCiResultTree == null)
                        return false;

                    UpdateNewProjectFromCiResultFullTree(
                        orgId,
                        repId,
                        CmPath.Combine(projectPath, projectSettingsDir.Name),
                        fullCiResultTree,
                        unityProjects,
                        user);
                    return true;
                }

                // Both files changed and no entry exists, so a new entry is built straight from
                // the changed nodes.
                unityProject = new UnityProjectInfo(){RootPath = projectPath};
                unityProjects.Add(unityProject);
            }

            if (projectVersionFile != null)
            {
                // The flag is recomputed on every read, so a readable version clears an earlier
                // encrypted state. On encryption the method stops and ProjectId is not touched.
                unityProject.IsEncrypted = !TryGetSettingValudFromChanged(
                    orgId,
                    repId,
                    projectVersionFile,
                    ParseUnityProject.UnityVersion,
                    user,
                    out var unityVersion);

                if (unityProject.IsEncrypted)
                    return true;

                 unityProject.EditorVersion = unityVersion;
            }

            if (projectSettingsFile == null)
                return true;

            // The second read overrides the flag again. If the asset is encrypted, EditorVersion
            // is cleared while ProjectId keeps whatever value it already had.
            unityProject.IsEncrypted = !TryGetSettingValudFromChanged(
                orgId,
                repId,
                projectSettingsFile,
                ParseUnityProject.CloudProjectId,
                user,
                out var projectId);

            if (unityProject.IsEncrypted)
            {
                unityProject.EditorVersion = null;
                return true;
            }

            unityProject.ProjectId = projectId;
            return true;
        }

        /// <summary>
        /// True when the directory has a child entry with this name whose status is Deleted or
        /// MovedSrc, compared case-insensitively. This is how a file removed from, or moved out of,
        /// the directory is detected.
        /// </summary>
        static bool IsFileMovedSrcOrDeleted(string name, ChangedNode projectSettingsDir)
        {
            return FindChangedNode.GetRawChildByNameAndStatus(
                       projectSettingsDir,
                       name,
                       TreeNodeStatus.Deleted,
                       StringComparison.OrdinalIgnoreCase) != null ||
                   FindChangedNode.GetRawChildByNameAndStatus(
                       projectSettingsDir,
                       name,
                       TreeNodeStatus.MovedSrc,
                       StringComparison.OrdinalIgnoreCase) != null;
        }

        /// <summary>
        /// For an added or copied ProjectSettings directory, both settings files must be among its
        /// children or no project is added. Encryption on either read still adds an entry flagged
        /// encrypted.
        /// </summary>
        static void UpdateUnityProjectForNewProjectSettingDir(
            uint orgId,
            RepId repId,
            ChangedNode parent,
            ChangedNode projectSettingsDir,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects,
            SEID user)
        {
            if (!projectSettingsDir.HasChildren)
                return;

            ChangedNode projectVersionFile =
                FindChangedNode.GetChildByName(
                    projectSettingsDir,
                    ProjectVersionTxt,
                    StringComparison.OrdinalIgnoreCase);

            if (projectVersionFile == null)
                return;

            ChangedNode projectSettingsFile =
                FindChangedNode.GetChildByName(
                    projectSettingsDir,
                    ProjectSettingsAsset,
                    StringComparison.OrdinalIgnoreCase);

            if (projectSettingsFile == null)
                return;

            UnityProjectInfo unityProject = new UnityProjectInfo()
            {
                RootPath = GetNodePath.GetFullCmPath(parent, parentNodeCache)
            };

            if (!TryGetSettingValudFromChanged(
                orgId,
                repId,
                projectVersionFile,
                ParseUnityProject.UnityVersion,
                user,
                out var unityVersion))
            {
                // An encrypted version file yields an entry with only RootPath and the flag; the
                // asset is never read.
                unityProject.IsEncrypted = true;
                unityProjects.Add(unityProject);
                return;
            }

            unityProject.EditorVersion = unityVersion;

            if (!TryGetSettingValudFromChanged(
                orgId,
                repId,
                projectSettingsFile,
                ParseUnityProject.CloudProjectId,
                user,
                out var projectId))
            {
                // The version read earlier is discarded, so an encrypted entry carries neither
                // version nor id.
                unityProject.EditorVersion = null;
                unityProject.IsEncrypted = true;
                unityProjects.Add(unityProject);
                return;
            }

            unityProject.ProjectId = projectId;
            unityProjects.Add(unityProject);
        }

        /// <summary>
        /// The project root is the parent of the deleted ProjectSettings directory, so that path
        /// identifies the entry to drop.
        /// </summary>
        static void UpdateUnityProjectForDeletedProjectSettingDir(
            ChangedNode parent,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects)
        {
            string projectPath = GetNodePath.GetFullCmPath(parent, parentNodeCache);
            DeleteUnityProjectByPath(projectPath, unityProjects);
        }

        /// <summary>
        /// Runs after a checkin and ignores any branch other than main. It loads the list
        /// (computing and saving it if needed), walks the changed directories breadth-first, and
        /// saves once at the end. On any failure, or when a needed full tree is missing, it clears
        /// the stored list instead of saving a partial one.
        /// </summary>
        internal static void UpateUnityProjectSettingsFromCheckin(
            uint orgId,
            RepId repId,
            long ciBrId,
            ChangedNode ciChangedTree,
            TreeNode fullCiResultTree,
            SEID author,
            Guid trId,
            SEID user)
        {
            // -1 means the zero object id has not been read yet. The catch uses it to decide
            // whether there is anything to clean.
            int zeroObjId = -1;

            try
            {
                if (ciChangedTree == null || !ciChangedTree.HasChildren)
                    return;

                BranchInfo mainBranch = DataQueryFactory.Get().
                    GetBranchInfoFromGuid(orgId, repId, InternalGuids.MainBranch, trId);

                // A null main branch throws here and lands in the catch with zeroObjId still -1,
                // so it is only logged.
                if (mainBranch.Id != ciBrId)
                    return;

                zeroObjId = DataQueryFactory.Get().
                    GetChangesetZeroObjectId(orgId, repId);

                // readonlyMode is false, so this call may itself compute and persist the list
                // before the changes are applied.
                List<UnityProjectInfo> unityProjects = GetUnityProjects(
                    orgId,
                    repId,
                    zeroObjId,
                    author,
                    Constants.IMPLICIT_TRANSACTION,
                    false,
                    user);

                Queue<ChangedNode> processingQueue = new Queue<ChangedNode>();
                processingQueue.Enqueue(ciChangedTree);

                // Each visited directory is registered with its parent before any path lookup.
                // GetFullCmPath relies on this to rebuild paths such as "/Game/ProjectSettings".
                ParentNodeCache<ChangedNode> parentNodeCache =
                    new ParentNodeCacheWithLazyFill<ChangedNode>(ciChangedTree);
                while (processingQueue.Count > 0)
                {
                    ChangedNode parentDir = processingQueue.Dequeue();

                    foreach (ChangedNode dir in parentDir.Children)
                    {
                        // Files are skipped. MovedSrc entries are skipped because a move is
                        // handled at its MovedDst entry, which reaches the source through
                        // GetMoveReference.
                        if (!dir.IsDirectory() || dir.MovedSrc)
                            continue;

                        parentNodeCache.SetNodeParent(dir, parentDir);

                        // A ProjectSettings directory is handled as a whole and is never enqueued,
                        // so directories nested inside it are not examined.
                        if (dir.Name.Equals(ProjectSettingsDir, StringComparison.OrdinalIgnoreCase))
                        {
                            if (UpdateUnityProjectForProjectSettingDir(
                                orgId,
                                repId,
                                parentDir,
                                dir,
                                fullCiResultTree,
                                parentNodeCache,
                                unityProjects,
                                user))
                                continue;

                            // A false result means the full result tree was required but null. The
                            // list cannot be trusted, so the stored settings are cleared and
                            // nothing is saved.
                            mLog.Error(
                                "Unity projects setting cannot be updated because the ci result tree is needed but not available");
                            UnityProjectSettingsStorage.TryCleanStoredUnitySettings(
                                orgId,
                                repId,
                                zeroObjId);
                            return;
                        }

                        // Every project at or below a deleted directory goes, and there is nothing
                        // left under it to walk.
                        if (dir.Deleted)
                        {
                            RemoveUnityProjectsUnderDir(
                                dir,
                                parentNodeCache,
                                unityProjects);
                            continue;
                        }

                        // Paths are rewritten before descending, because children of a moved
                        // directory can carry their own changes.
                        if (dir.MovedDst)
                            UpdatePathForUnityProjectsUnderDir(
                                dir,
                                parentNodeCache,
                                unityProjects);

                        if (dir.HasChildren)
                            processingQueue.Enqueue(dir);
                    }
                }

                UnityProjectSettingsStorage.SaveUnityProjects(
                    orgId,
                    repId,
                    zeroObjId,
                    unityProjects,
                    author,
                    trId);
            }
            catch (Exception ex)
            {
                // Without the zero object id there is no key to clean, so the failure is only
                // logged.
                if (zeroObjId == -1)
                {
                    mLog.ErrorFormat("Unity projects setting cannot be updated nor cleaned. Error:{0}{1}{2}",
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace);
                    return;
                }

                mLog.ErrorFormat("Unity projects setting cannot be updated due to error:{0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                // Clearing the stored list keeps stale or half-updated data from being returned by
                // later reads.
                UnityProjectSettingsStorage.TryCleanStoredUnitySettings(
                    orgId,
                    repId,
                    zeroObjId);
            }
        }

        /// <summary>
        /// If the source was also named ProjectSettings, the project moved with it. Example:
        /// /Game/ProjectSettings moved to /New/ProjectSettings renames the "/Game" entry to "/New",
        /// then applies content changes as for an update. A directory renamed into ProjectSettings
        /// is instead read from the full result tree as a new project.
        /// </summary>
        static bool UpdateUnityProjectForMovedProjectSettingDir(
            uint orgId,
            RepId repId,
            ChangedNode parent,
            ChangedNode projectSettingsDir,
            TreeNode fullCiResultTree,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects,
            SEID user)
        {
            ChangedNode src = projectSettingsDir.GetMoveReference();

            // Without a known parent for the source, the old root path cannot be rebuilt, and the
            // move is left unapplied.
            if (!parentNodeCache.TryGetParent(src, out var parentSrc))
                return true;

            if (src.Name.Equals(ProjectSettingsDir, StringComparison.OrdinalIgnoreCase))
            {
                string newProjectPath = GetNodePath.GetFullCmPath(parent, parentNodeCache);

                // Reference comparison: a rename within the same parent keeps the same root path,
                // so there is nothing to rewrite.
                if (parentSrc != parent)
                    UpdateUnityProjectPath(
                        GetNodePath.GetFullCmPath(parentSrc, parentNodeCache),
                        newProjectPath,
                        unityProjects);

                return UpdateUnityProjectForUpdatedProjectSettingDir(
                    orgId,
                    repId,
                    parent,
                    projectSettingsDir,
                    fullCiResultTree,
                    parentNodeCache,
                    unityProjects,
                    user);
            }

            if (fullCiResultTree == null)
                return false;

            UpdateNewProjectFromCiResultFullTree(
                orgId,
                repId,
                GetNodePath.GetFullCmPath(
                    projectSettingsDir,
                    parentNodeCache),
                fullCiResultTree,
                unityProjects,
                user);
            return true;
        }

        /// <summary>
        /// Reads a project from the full result tree, given the path of its ProjectSettings
        /// directory. Its root is that path's parent, so "/Game/ProjectSettings" gives "/Game". If
        /// the directory or either file is missing, nothing is added. Revisions come from RevInfo
        /// because this tree holds committed nodes.
        /// </summary>
        static void UpdateNewProjectFromCiResultFullTree(
            uint orgId,
            RepId repId,
            string projectSettingsDirPath,
            TreeNode fullCiResultTree,
            List<UnityProjectInfo> unityProjects,
            SEID user)
        {
            TreeNode projectSettingsDir = FindNode.FindNodeForPath(
                projectSettingsDirPath,
                fullCiResultTree,
                StringComparison.OrdinalIgnoreCase);

            if (projectSettingsDir == null)
                return;

            TreeNode projectVersionFile = projectSettingsDir.GetChildByName(
                ProjectVersionTxt,
                StringComparison.OrdinalIgnoreCase);

            if (projectVersionFile == null)
                return;

            TreeNode projectSettingsFile = projectSettingsDir.GetChildByName(
                ProjectSettingsAsset,
                StringComparison.OrdinalIgnoreCase);

            if (projectSettingsFile == null)
                return;

            UnityProjectInfo unityProject = new UnityProjectInfo()
            {
                RootPath = CmPath.GetParentStr(projectSettingsDirPath)
            };

            try
            {
                unityProject.EditorVersion =
                    GetUnityVersionFromRevisionData(
                        orgId,
                        repId,
                        projectVersionFile.RevInfo.Id,
                        projectVersionFile.RevInfo.Size,
                        user);
            }
            catch (CmException ex)
                when (ex.KeyMessage == ServerEncryptionNeededKey)
            {
                // Encryption on the version file stops reading, and the entry is added with only
                // RootPath and the flag.
                unityProject.IsEncrypted = true;
                unityProjects.Add(unityProject);
                return;
            }

            try
            {
                unityProject.ProjectId =
                    GetProjectIdFromRevisionData(
                        orgId,
                        repId,
                        projectSettingsFile.RevInfo.Id,
                        projectSettingsFile.RevInfo.Size,
                        user);
            }
            catch (CmException ex)
                when (ex.KeyMessage == ServerEncryptionNeededKey)
            {
                // Encryption on the asset drops the already-read version, but the entry is still
                // added below.
                unityProject.EditorVersion = null;
                unityProject.IsEncrypted = true;
            }

            unityProjects.Add(unityProject);
        }

        /// <summary>
        /// Removes every project whose root equals the deleted directory path or lies under it,
        /// using the boundary check below.
        /// </summary>
        static void RemoveUnityProjectsUnderDir(
            ChangedNode dir,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects)
        {
            if (unityProjects.Count == 0)
                return;

            // "Optimization":
            // If the rootProject is '/' it means ProjectSettings is directly under the root
            // Because of how the projects are stored, there ca not be any other project in the repository
            if (unityProjects.Count == 1 && unityProjects[0].RootPath == "/")
                return;

            string deletedDirPath = GetNodePath.GetFullCmPath(dir, parentNodeCache);

            // The loop runs backwards so that RemoveAt does not shift unvisited entries and cause
            // any to be skipped.
            for (int i = unityProjects.Count - 1; i >= 0; i--)
            {
                UnityProjectInfo unityProject = unityProjects[i];

                if (!unityProject.RootPath.StartsWith(deletedDirPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // If the lenghts are the same, it means projectRoot is already equals to dirPath
                // If the lenghts are not equal, we need to check the next char to be '/' or should be higher than len(dirPath)
                // otherwise we could have found "/a/test-child" instead of "/a/test" only when looking for dirPath = "/a/test"
                if (unityProject.RootPath.Length == deletedDirPath.Length ||
                    unityProject.RootPath[deletedDirPath.Length] == '/')
                    unityProjects.RemoveAt(i);
            }
        }

        /// <summary>
        /// Handles a moved directory that is not named ProjectSettings. A ProjectSettings directory
        /// renamed to something else loses its project. Otherwise every root under the old path
        /// gets the new prefix, for example source "/old", destination "/new", root "/old/Game"
        /// becomes "/new/Game".
        /// </summary>
        static void UpdatePathForUnityProjectsUnderDir(
            ChangedNode dir,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects)
        {
            if (unityProjects.Count == 0)
                return;

            ChangedNode srcDir = dir.GetMoveReference();
            if (srcDir.Name.Equals(ProjectSettingsDir, StringComparison.OrdinalIgnoreCase) &&
                !dir.Name.Equals(ProjectSettingsDir, StringComparison.OrdinalIgnoreCase))
            {
                // The old project path is the source's parent. Without that parent it cannot be
                // rebuilt, so nothing is deleted.
                if (!parentNodeCache.TryGetParent(srcDir, out var parentSrcDir))
                    return;

                string unityProjectPath = GetNodePath.GetFullCmPath(parentSrcDir, parentNodeCache);
                DeleteUnityProjectByPath(unityProjectPath, unityProjects);
                return;
            }

            // "Optimization":
            // If the rootProject is '/' means ProjectSettings is directly under the root
            // so, since the dir movedDst is not ProjectSettings, there won't be any projects under it.
            if (unityProjects.Count == 1 && unityProjects[0].RootPath == "/")
                return;

            string srcDirPath = GetNodePath.GetFullCmPath(srcDir, parentNodeCache);
            string dirPath = GetNodePath.GetFullCmPath(dir, parentNodeCache);

            foreach (UnityProjectInfo unityProject in unityProjects)
            {
                if (!unityProject.RootPath.StartsWith(srcDirPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // If the lenghts are the same, it means projectRoot is already equals to dirPath
                // If the lenghts are not equal, we need to check the next char to be '/' or should be higher than len(dirPath)
                // otherwise we could have found "/a/test-child" instead of "/a/test" only when looking for dirPath = "/a/test"
                if (unityProject.RootPath.Length == srcDirPath.Length ||
                    unityProject.RootPath[srcDirPath.Length] == '/')
                    unityProject.RootPath =
                        dirPath + unityProject.RootPath.Substring(srcDirPath.Length);
            }
        }

        /// <summary>
        /// Removes at most one entry, the last one whose root matches case-insensitively.
        /// </summary>
        static void DeleteUnityProjectByPath(string projectPath, List<UnityProjectInfo> unityProjects)
        {
            for (int i = unityProjects.Count - 1; i >= 0; i--)
            {
                if (unityProjects[i].RootPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase))
                {
                    unityProjects.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Chooses the revision to read. For a checked-out node with a NewId other than -1, it
        /// reads the data being checked in from CheckinData instead of RevInfo. Only the
        /// encryption-needed error becomes false with an empty setting; other errors propagate.
        /// Delegate contravariance lets this TextReader parser be passed where a StreamReader one
        /// is expected.
        /// </summary>
        static bool TryGetSettingValudFromChanged(
            uint orgId,
            RepId repId,
            ChangedNode fileChgNode,
            Func<TextReader, string> getSetting,
            SEID user,
            out string setting)
        {
            long objId = fileChgNode.RevInfo.Id;
            long objSize = fileChgNode.RevInfo.Size;

            if (fileChgNode.CheckedOut && fileChgNode.CheckinData.NewId != -1)
            {
                objId = fileChgNode.CheckinData.NewId;
                objSize = fileChgNode.CheckinData.Size;
            }

            try
            {
                setting = GetSettingFromDB(
                    orgId,
                    repId,
                    objId,
                    objSize,
                    getSetting,
                    user);
                return true;
            }
            catch (CmException ex)
                when (ex.KeyMessage == ServerEncryptionNeededKey)
            {
                setting = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Renames only the first entry whose root matches oldPath case-insensitively.
        /// </summary>
        static void UpdateUnityProjectPath(
            string oldPath,
            string newPath,
            List<UnityProjectInfo> unityProjects)
        {
            foreach (UnityProjectInfo unityProject in unityProjects)
            {
                if (!unityProject.RootPath.Equals(
                    oldPath,
                    StringComparison.OrdinalIgnoreCase))
                    continue;

                unityProject.RootPath = newPath;
                return;
            }
        }

        /// <summary>
        /// Migrates the legacy single-value storage. It returns false, so the caller rescans, when
        /// there is nothing, an orphan project id, or a "no project" sentinel. Otherwise it builds
        /// one project rooted at "/", saves it in the list format unless in readonlyMode, and then
        /// deletes the legacy values.
        /// </summary>
        static bool TryGetUnityProjectsFromLegacySettings(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            SEID author,
            Guid trId,
            bool readonlyMode,
            out List<UnityProjectInfo> unityProjects)
        {
            bool bVersionExists = UnityProjectSettingsStorage.TryGetLegacyUnityVersion(
                orgId,
                repId,
                csetZeroObjId,
                out string unityVersion);

            bool bProjectIdExists = UnityProjectSettingsStorage.TryGetLegacyUnityProjectId(
                orgId,
                repId,
                csetZeroObjId,
                out string unityProjectId);

            if (!bVersionExists && !bProjectIdExists)
            {
                unityProjects = null;
                return false;
            }

            // A project id without a version is incomplete. It is deleted when writing is allowed,
            // and the caller falls back to scanning.
            if (!bVersionExists)
            {
                if (!readonlyMode)
                    UnityProjectSettingsStorage.TryDeleteLegacyUnityProjectId(orgId, repId);
                unityProjects = null;
                return false;
            }

            // unityProjectId can be null when it was not stored; comparing it to the sentinel is
            // still well-defined.
            if (unityVersion == LEGACY_NO_UNITY_PROJECT_CACHED_VALUE ||
                unityProjectId == LEGACY_NO_UNITY_PROJECT_CACHED_VALUE)
            {
                if (!readonlyMode)
                {
                    UnityProjectSettingsStorage.TryDeleteLegacyUnityVersion(orgId, repId);
                    UnityProjectSettingsStorage.TryDeleteLegacyUnityProjectId(orgId, repId);
                }
                unityProjects = null;
                return false;
            }

            UnityProjectInfo unityProject = new UnityProjectInfo { RootPath = "/" };

            unityProject.IsEncrypted =
                unityVersion == LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE ||
                unityProjectId == LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE;
            if (!unityProject.IsEncrypted)
            {
                unityProject.EditorVersion = unityVersion;
                // The id is copied only when it is non-empty and not a sentinel, so a missing id
                // leaves ProjectId unset rather than holding a marker.
                if (IsValidUnityProjectId(unityProjectId))
                    unityProject.ProjectId = unityProjectId;
            }
            unityProjects = new List<UnityProjectInfo>(1) { unityProject };

            if (readonlyMode)
                return true;

            UnityProjectSettingsStorage.SaveUnityProjects(
                orgId,
                repId,
                csetZeroObjId,
                unityProjects,
                author,
                trId);
            // The legacy values are removed only after the save. If the save throws, they remain,
            // and the migration runs again on the next call.
            UnityProjectSettingsStorage.TryDeleteLegacyUnityVersion(orgId, repId);
            UnityProjectSettingsStorage.TryDeleteLegacyUnityProjectId(orgId, repId);
            return true;
        }

        static bool IsValidUnityProjectId(string unityProjectId)
        {
            return !string.IsNullOrEmpty(unityProjectId) &&
                   unityProjectId != LEGACY_NO_UNITY_PROJECT_CACHED_VALUE &&
                   unityProjectId != LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE;
        }

        /// <summary>
        /// Breadth-first scan of a committed tree. A ProjectSettings directory holding both files
        /// becomes a project and is not descended into. One without them is walked like any other
        /// directory. Only directories with children are enqueued and given a parent entry.
        /// </summary>
        static List<UnityProjectInfo> GetUnityProjectsFromTree(
            uint orgId,
            RepId repId,
            TreeNode tree,
            SEID user)
        {
            if (tree == null || !tree.HasChildren)
                return new List<UnityProjectInfo>(0);

            List<UnityProjectInfo> unityProjects = new List<UnityProjectInfo>();

            ParentNodeCache<TreeNode> parentCache = new ParentNodeCache<TreeNode>();
            Queue<TreeNode> processingQueue = new Queue<TreeNode>();
            processingQueue.Enqueue(tree);

            // Once any project is found encrypted, this stays true, and later projects are flagged
            // encrypted without reading their files.
            bool bIsOrgEncrypted = false;
            while (processingQueue.Count > 0)
            {
                TreeNode dir = processingQueue.Dequeue();

                if(dir.Name.Equals(ProjectSettingsDir, StringComparison.OrdinalIgnoreCase) &&
                    TryGetUnityProjectFromProjectSettingFolder(
                        orgId,
                        repId,
                        dir,
                        parentCache,
                        bIsOrgEncrypted,
                        user,
                        out UnityProjectInfo unityProject) &&
                    unityProject != null)
                {
                    bIsOrgEncrypted |= unityProject.IsEncrypted;
                    unityProjects.Add(unityProject);
                    continue;
                }

                foreach (TreeNode childDir in dir.Children)
                {
                    if (!childDir.HasChildren)
                        continue;

                    parentCache.SetNodeParent(childDir, dir);
                    processingQueue.Enqueue(childDir);
                }
            }

            return unityProjects;
        }

        /// <summary>
        /// Parses the cloud project id out of a ProjectSettings.asset revision.
        /// </summary>
        static string GetProjectIdFromRevisionData(
            uint orgId,
            RepId repId,
            long revId,
            long revSize,
            SEID user)
        {
            return GetSettingFromDB(
                orgId,
                repId,
                revId,
                revSize,
                ParseUnityProject.CloudProjectId,
                user);
        }

        /// <summary>
        /// Returns false only when either settings file is missing. Encryption still returns true
        /// with a project flagged encrypted. RootPath is the parent's full path, or "/" when no
        /// parent was recorded for the directory.
        /// </summary>
        static bool TryGetUnityProjectFromProjectSettingFolder(
            uint orgId,
            RepId repId,
            TreeNode dir,
            ParentNodeCache<TreeNode> parentNodeCache,
            bool bIsOrgEncrypted,
            SEID user,
            out UnityProjectInfo project)
        {
            project = null;

            TreeNode projectVersionFile = dir.GetChildByName(
                ProjectVersionTxt,
                StringComparison.OrdinalIgnoreCase);

            if (projectVersionFile == null)
                return false;

            TreeNode projectSettingsFile = dir.GetChildByName(
                ProjectSettingsAsset,
                StringComparison.OrdinalIgnoreCase);

            if (projectSettingsFile == null)
                return false;

            project = new UnityProjectInfo
            {
                RootPath = parentNodeCache.TryGetParent(dir, out TreeNode parent) ?
                    GetNodePath.GetFullCmPath(
                        parent,
                        parentNodeCache) : "/"
            };

            // A previously encrypted project means these revisions would fail the same way, so the
            // reads are skipped.
            if (bIsOrgEncrypted)
            {
                project.IsEncrypted = true;
                return true;
            }

            try
            {
                project.EditorVersion = GetUnityVersionFromRevisionData(
                    orgId,
                    repId,
                    projectVersionFile.RevInfo.Id,
                    projectVersionFile.RevInfo.Size,
                    user);
            }
            catch (CmException ex)
                when (ex.KeyMessage == ServerEncryptionNeededKey)
            {
                project.IsEncrypted = true;
                return true;
            }

            try
            {
                project.ProjectId = GetProjectIdFromRevisionData(
                    orgId,
                    repId,
                    projectSettingsFile.RevInfo.Id,
                    projectSettingsFile.RevInfo.Size,
                    user);
                return true;
            }
            catch (CmException ex)
                when (ex.KeyMessage == ServerEncryptionNeededKey)
            {
                // The version read just before is dropped, so an encrypted project carries neither
                // version nor id.
                project.EditorVersion = null;
                project.IsEncrypted = true;
            }

            return true;
        }

        /// <summary>
        /// Parses the editor version out of a ProjectVersion.txt revision.
        /// </summary>
        static string GetUnityVersionFromRevisionData(
            uint orgId,
            RepId repId,
            long revId,
            long revSize,
            SEID user)
        {
            return GetSettingFromDB(
                orgId,
                repId,
                revId,
                revSize,
                ParseUnityProject.UnityVersion,
                user);
        }

        /// <summary>
        /// Loads a revision's bytes and runs the parser over them. A size of 0 returns an empty
        /// string without touching the database. Revisions over 8 MiB (8,388,608 bytes) go through
        /// a temporary file deleted on close. Smaller ones go through a pooled buffer, which is
        /// returned in finally even when the read or the parser throws.
        /// </summary>
        static string GetSettingFromDB(
            uint orgId,
            RepId repId,
            long revId,
            long revSize,
            Func<StreamReader, string> getSetting,
            SEID user)
        {
            if (revSize == 0)
                return string.Empty;

            if (revSize > 8 * 1024 * 1024)
            {
                using (FileStream tmpStream = new FileStream(
                    TempPath.GetTempFilePath(), FileMode.Create,
                    FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose))
                {
                    DataFromDB.WriteToStream(
                        orgId,
                        repId,
                        revId,
                        tmpStream,
                        user);

                    tmpStream.Flush();

                    // The write leaves the position at the end, so it is rewound before parsing.
                    tmpStream.Position = 0;
                    using (StreamReader reader = new StreamReader(tmpStream))
                    {
                        return getSetting(reader);
                    }
                }
            }

            // The pooled buffer may be larger than revSize. Example: revSize 1000 served by a
            // 4096-byte buffer.
            byte[] dataBytes = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                (int)revSize);
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(dataBytes))
                {
                    DataFromDB.WriteToStream(
                        orgId,
                        repId,
                        revId,
                        memoryStream,
                        user);
                    memoryStream.Flush();

                    // A MemoryStream over an array starts with the whole array as its length.
                    // Trimming it to the bytes written, 1000 in the example, keeps leftover pool
                    // contents out of the parser.
                    memoryStream.SetLength(memoryStream.Position);
                    memoryStream.Position = 0;
                    using (StreamReader reader = new StreamReader(memoryStream))
                    {
                        return getSetting(reader);
                    }
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(dataBytes);
            }
        }

        /// <summary>
        /// One logger shared by all the static methods here; it reports failed updates and
        /// cleanups.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("UnityProjectSettings");
    }
}
