/*
 * Keeps, per repository, a list of Unity projects (root path, editor version, cloud project id and
 * an encrypted flag), stored against the changeset zero object id through
 * UnityProjectSettingsStorage. GetUnityProjects first returns the stored list. Failing that, it
 * migrates the legacy single-project fields. Failing that, it scans the main branch head tree for
 * ProjectSettings folders that hold both ProjectVersion.txt and ProjectSettings.asset.
 * UpateUnityProjectSettingsFromCheckin runs for main-branch checkins: it walks the changed tree
 * breadth-first, updates the list for changed ProjectSettings folders and for deleted or moved
 * directories, then saves it. A SERVER_ENCRYPTION_NEEDED error while reading a setting marks the
 * project encrypted instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Server;
using Codice.CM.Server.Serialization;
using Codice.Utils;
using Codice.Utils.Buffers;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.UnityProject
{
    internal static class UnityProjectSettings
    {
        /// <summary>
        /// Sentinel values of the legacy single-project fields. The no-project value makes the
        /// legacy path fall back to a tree scan. The encrypted value yields an encrypted root
        /// project. Neither is ever accepted as a project id.
        /// </summary>
        internal const string LEGACY_NO_UNITY_PROJECT_CACHED_VALUE = "::NONE::";
        internal const string LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE = "::UNKNOWN::";

        /// <summary>
        /// A project is recognized only when a folder with this name holds both files below, all
        /// matched case-insensitively. The project's root path is the parent of this folder.
        /// </summary>
        const string PROJECT_SETTINGS_FOLDER_NAME = "ProjectSettings";
        const string PROJECT_VERSION_FILE_NAME = "ProjectVersion.txt";
        const string PROJECT_SETTINGS_FILE_NAME = "ProjectSettings.asset";

        static readonly ILog mLog = LogManager.GetLogger("UnityProjectSettings");

        /// <summary>
        /// Reads only the stored list; unlike GetUnityProjects it neither migrates legacy fields
        /// nor scans a tree.
        /// </summary>
        internal static bool TryGetCachedUnityProjects(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            out List<UnityProjectInfo> unityProjects)
        {
            return UnityProjectSettingsStorage.TryGetUnityProjects(
                orgId, repId, csetZeroObjId, out unityProjects);
        }

        /// <summary>
        /// Tries three sources in order: the stored list, the legacy fields, then a scan of the
        /// main branch head. With readonlyMode set nothing is written, so the same scan can be
        /// repeated by later calls. A null stored list is returned as an empty one.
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
                    orgId, repId, csetZeroObjId, out List<UnityProjectInfo> unityProjects))
            {
                return unityProjects ?? new List<UnityProjectInfo>(0);
            }

            // try to get info with the legacy fields for UnityVersion and UnityProject Id, and migrate
            // to the new one.
            // This should happen only in changesets that were created with old CM servers or upgrading
            if (TryGetUnityProjectsFromLegacySettings(
                    orgId, repId, csetZeroObjId,
                    author, trId, readonlyMode,
                    out unityProjects))
            {
                return unityProjects ?? new List<UnityProjectInfo>(0);
            }

            // A missing main branch, or a head changeset of 0 or -1, leaves nothing to scan. An
            // empty list is then saved so the next call is answered from storage.
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, repId, InternalGuids.MainBranch, trId);

            if (brInfo == null ||
                brInfo.Changeset == 0 ||
                brInfo.Changeset == -1)
            {
                unityProjects = new List<UnityProjectInfo>(0);
                if (readonlyMode)
                    return unityProjects;

                UnityProjectSettingsStorage.SaveUnityProjects(
                    orgId, repId, csetZeroObjId, unityProjects, author, trId);

                return unityProjects;
            }

            // Storage is consulted again after the tree is loaded, so a list found there at this
            // point is returned instead of scanning the tree.
            TreeNode brHeadTree = DataQueryFactory.Get().GetChangesetTree(
                orgId, repId, brInfo.Changeset, false, "/", trId);

            if (UnityProjectSettingsStorage.TryGetUnityProjects(
                    orgId, repId, csetZeroObjId, out unityProjects))
            {
                return unityProjects ?? new List<UnityProjectInfo>(0);
            }

            unityProjects = GetUnityProjectsFromTree(orgId, repId, brHeadTree, user);

            if (readonlyMode)
                return unityProjects;

            UnityProjectSettingsStorage.SaveUnityProjects(
                orgId, repId, csetZeroObjId, unityProjects, author, trId);

            return unityProjects;
        }

        /// <summary>
        /// Dispatches on the status of a changed ProjectSettings folder. It returns false only when
        /// the full checkin result tree is needed but null; the caller then cleans the stored
        /// settings. Any other status throws, and that exception is caught by the checkin handler.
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
            {
                return UpdateUnityProjectForUpdatedProjectSettingDir(
                    orgId, repId, parent, projectSettingsDir,
                    fullCiResultTree, parentNodeCache, unityProjects, user);
            }

            if (projectSettingsDir.Added || projectSettingsDir.Copied)
            {
                UpdateUnityProjectForNewProjectSettingDir(
                    orgId, repId, parent, projectSettingsDir,
                    parentNodeCache, unityProjects, user);
                return true;
            }

            if (projectSettingsDir.Deleted)
            {
                UpdateUnityProjectForDeletedProjectSettingDir(
                    parent, parentNodeCache, unityProjects);
                return true;
            }

            if (projectSettingsDir.MovedDst)
            {
                return UpdateUnityProjectForMovedProjectSettingDir(
                    orgId, repId, parent, projectSettingsDir,
                    fullCiResultTree, parentNodeCache, unityProjects, user);
            }

            throw new NotSupportedException(
                $"Not supported changed type {projectSettingsDir.Status} for " +
                $"'{projectSettingsDir.GetFullCmPath(parentNodeCache)}'.");
        }

        /// <summary>
        /// Handles a ProjectSettings folder that stayed in place but has changed children. A
        /// deleted or moved-away settings file removes the project. If neither file changed, the
        /// list is left as is. Otherwise the changed files are re-read into a new or existing
        /// entry. Example: only ProjectVersion.txt changed under /Game/ProjectSettings and /Game is
        /// listed, so only its EditorVersion is refreshed.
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
            if (!projectSettingsDir.HasChildren)
                return true;

            string projectPath = parent.GetFullCmPath(parentNodeCache);

            ChangedNode unityVersion = projectSettingsDir.GetChildByName(
                PROJECT_VERSION_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            // No changed node for the version file, but a Deleted or MovedSrc entry with that name
            // exists: the folder lost the file, so it no longer describes a project.
            if (unityVersion == null &&
                IsFileMovedSrcOrDeleted(PROJECT_VERSION_FILE_NAME, projectSettingsDir))
            {
                DeleteUnityProjectByPath(projectPath, unityProjects);
                return true;
            }

            ChangedNode unityProjId = projectSettingsDir.GetChildByName(
                PROJECT_SETTINGS_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (unityProjId == null &&
                IsFileMovedSrcOrDeleted(PROJECT_SETTINGS_FILE_NAME, projectSettingsDir))
            {
                DeleteUnityProjectByPath(projectPath, unityProjects);
                return true;
            }

            // Neither settings file is among the changes, so the stored entry stays valid.
            if (unityProjId == null && unityVersion == null)
                return true;

            UnityProjectInfo project = unityProjects.Find((p) =>
                p.RootPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase));

            if (project == null)
            {
                // The project is not listed and only one of the two files changed. The unchanged
                // file's content can only be found in the full result tree, which is searched by
                // the ProjectSettings folder path.
                if (unityProjId == null || unityVersion == null)
                {
                    if (fullCiResultTree == null)
                        return false;

                    // project info exists on the server, but not on the cloned repository
                    UpdateNewProjectFromCiResultFullTree(orgId, repId,
                        CmPath.Combine(projectPath, projectSettingsDir.Name),
                        fullCiResultTree, unityProjects, user);
                    return true;
                }

                // Both files are among the changes, so they alone are enough to build a new entry.
                project = new UnityProjectInfo() { RootPath = projectPath };
                unityProjects.Add(project);
            }

            if (unityVersion != null)
            {
                string unityVer;
                // If the version cannot be read because it is encrypted, the method returns before
                // the project id is read. A successful read resets IsEncrypted to false.
                project.IsEncrypted = !TryGetSettingValudFromChanged(
                    orgId, repId, unityVersion,
                    ParseUnityProject.UnityVersion, user, out unityVer);

                if (project.IsEncrypted)
                    return true;

                project.EditorVersion = unityVer;
            }

            if (unityProjId == null)
                return true;

            string unityProjectId;
            // A failed id read clears EditorVersion, so an encrypted entry carries no editor
            // version.
            project.IsEncrypted = !TryGetSettingValudFromChanged(
                orgId, repId, unityProjId,
                ParseUnityProject.CloudProjectId, user, out unityProjectId);

            if (project.IsEncrypted)
            {
                project.EditorVersion = null;
                return true;
            }

            project.ProjectId = unityProjectId;
            return true;
        }

        /// <summary>
        /// True when the folder has a raw child of that name with Deleted or MovedSrc status,
        /// compared case-insensitively.
        /// </summary>
        static bool IsFileMovedSrcOrDeleted(string name, ChangedNode projectSettingsDir)
        {
            return FindChangedNode.GetRawChildByNameAndStatus(
                projectSettingsDir, name, TreeNodeStatus.Deleted,
                StringComparison.OrdinalIgnoreCase) != null ||
                   FindChangedNode.GetRawChildByNameAndStatus(
                projectSettingsDir, name, TreeNodeStatus.MovedSrc,
                StringComparison.OrdinalIgnoreCase) != null;
        }

        /// <summary>
        /// Handles an added or copied ProjectSettings folder. Both files must appear among its
        /// changed children, otherwise nothing is added. If either file is encrypted, an entry is
        /// still appended, flagged encrypted and without an editor version.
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

            ChangedNode unityVersion = projectSettingsDir.GetChildByName(
                PROJECT_VERSION_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (unityVersion == null)
                return;

            ChangedNode unityProjId = projectSettingsDir.GetChildByName(
                PROJECT_SETTINGS_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (unityProjId == null)
                return;

            UnityProjectInfo project = new UnityProjectInfo()
            {
                RootPath = parent.GetFullCmPath(parentNodeCache)
            };

            string unityVer;
            if (!TryGetSettingValudFromChanged(
                    orgId, repId, unityVersion,
                    ParseUnityProject.UnityVersion, user,
                    out unityVer))
            {
                project.IsEncrypted = true;
                unityProjects.Add(project);
                return;
            }

            project.EditorVersion = unityVer;

            string unityProjectId;
            if (!TryGetSettingValudFromChanged(
                    orgId, repId, unityProjId,
                    ParseUnityProject.CloudProjectId, user, out unityProjectId))
            {
                project.EditorVersion = null;
                project.IsEncrypted = true;
                unityProjects.Add(project);
                return;
            }

            project.ProjectId = unityProjectId;

            unityProjects.Add(project);
        }

        /// <summary>
        /// Removes the entry rooted at the folder's parent; DeleteUnityProjectByPath drops only one
        /// match.
        /// </summary>
        static void UpdateUnityProjectForDeletedProjectSettingDir(
            ChangedNode parent,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects)
        {
            string parentPath = parent.GetFullCmPath(parentNodeCache);
            DeleteUnityProjectByPath(parentPath, unityProjects);
        }

        /// <summary>
        /// Only checkins with changes on the main branch update the list. csetZeroObjId stays -1
        /// until it is known, which tells the catch block whether there is stored data it can
        /// clean. Errors are logged and swallowed, so this update never throws to the checkin.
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
            int csetZeroObjId = -1;
            try
            {
                if (ciChangedTree == null || !ciChangedTree.HasChildren)
                    return;

                BranchInfo mainBrInfo = DataQueryFactory.Get().GetBranchInfoFromGuid(
                    orgId, repId, InternalGuids.MainBranch, trId);

                if (mainBrInfo.Id != ciBrId)
                    return;

                csetZeroObjId = DataQueryFactory.Get().GetChangesetZeroObjectId(
                    orgId, repId);

                // Loads the current list with an implicit transaction and readonlyMode off. Any
                // legacy migration or initial scan is therefore saved before the checkin's changes
                // are applied.
                List<UnityProjectInfo> unityProjects =
                    GetUnityProjects(
                        orgId, repId, csetZeroObjId,
                        author, Constants.IMPLICIT_TRANSACTION,
                        false, user);

                // Breadth-first walk of changed directories. Each child's parent is recorded
                // before its path is needed, because GetFullCmPath builds paths through
                // parentNodeCache.
                Queue<ChangedNode> directories = new Queue<ChangedNode>();
                directories.Enqueue(ciChangedTree);
                ParentNodeCache<ChangedNode> parentNodeCache = new ParentNodeCacheWithLazyFill<ChangedNode>(ciChangedTree);

                while (directories.Count > 0)
                {
                    ChangedNode currentDir = directories.Dequeue();
                    foreach (ChangedNode child in currentDir.Children)
                    {
                        // Files are skipped. Move sources are skipped too; they are reached
                        // through their destination's GetMoveReference.
                        if (!child.IsDirectory() || child.MovedSrc)
                            continue;

                        parentNodeCache.SetNodeParent(child, currentDir);

                        // ProjectSettings folders are handled here and never descended into. A
                        // false result means the full result tree was needed but is missing. In
                        // that case the stored list is cleaned rather than saved from a partial
                        // update.
                        if (child.Name.Equals(
                            PROJECT_SETTINGS_FOLDER_NAME, StringComparison.OrdinalIgnoreCase))
                        {
                            if (UpdateUnityProjectForProjectSettingDir(
                                    orgId, repId, currentDir, child,
                                    fullCiResultTree, parentNodeCache,
                                    unityProjects, user))
                            {
                                continue;
                            }

                            mLog.Error("Unity projects setting cannot be updated " +
                                       "because the ci result tree is needed but not available");
                            UnityProjectSettingsStorage.TryCleanStoredUnitySettings(
                                orgId, repId, csetZeroObjId);
                            return;
                        }

                        // Projects inside a deleted directory are removed, and the deleted subtree
                        // is not walked.
                        if (child.Deleted)
                        {
                            RemoveUnityProjectsUnderDir(
                                child, parentNodeCache, unityProjects);
                            continue;
                        }

                        // Paths of projects under the moved directory are rewritten first. A
                        // ProjectSettings folder met further down in the same walk then matches
                        // entries by their new paths.
                        if (child.MovedDst)
                        {
                            UpdatePathForUnityProjectsUnderDir(
                                child, parentNodeCache, unityProjects);
                        }

                        if (!child.HasChildren)
                            continue;

                        directories.Enqueue(child);
                    }
                }

                // The final save uses the caller's transaction, unlike the initial read.
                UnityProjectSettingsStorage.SaveUnityProjects(
                    orgId, repId, csetZeroObjId, unityProjects, author, trId);
            }
            catch (Exception ex)
            {
                // With the changeset zero id unknown there is no stored entry to address, so
                // nothing can be cleaned.
                if (csetZeroObjId == -1)
                {
                    mLog.ErrorFormat(
                        "Unity projects setting cannot be updated nor cleaned. " +
                        "Error:{0}{1}{2}",
                        ex.Message, Environment.NewLine,
                        ex.StackTrace);
                    return;
                }

                mLog.ErrorFormat(
                    "Unity projects setting cannot be updated due to error:{0}{1}{2}",
                    ex.Message, Environment.NewLine,
                    ex.StackTrace);
                UnityProjectSettingsStorage.TryCleanStoredUnitySettings(orgId, repId, csetZeroObjId);
            }
        }

        /// <summary>
        /// Handles a folder that is now named ProjectSettings and is a move destination. Its
        /// behaviour depends on whether the move source had the same name.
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
            ChangedNode moveSrc = projectSettingsDir.GetMoveReference();
            if (!parentNodeCache.TryGetParent(moveSrc, out ChangedNode moveSrcParent))
            {
                // move of a node that is a child of a moved directory
                return true;
            }

            // The source was also a ProjectSettings folder. If the parent changed, the entry is
            // re-rooted and the folder is then treated as updated. Example: /A/ProjectSettings
            // moved to /B/ProjectSettings turns root /A into /B, then any changed files are
            // re-read.
            if (moveSrc.Name.Equals(
                PROJECT_SETTINGS_FOLDER_NAME, StringComparison.OrdinalIgnoreCase))
            {
                if ((object)moveSrcParent != (object)parent)
                {
                    UpdateUnityProjectPath(
                        moveSrcParent.GetFullCmPath(parentNodeCache),
                        parent.GetFullCmPath(parentNodeCache),
                        unityProjects);
                }

                return UpdateUnityProjectForUpdatedProjectSettingDir(
                    orgId, repId, parent, projectSettingsDir,
                    fullCiResultTree, parentNodeCache, unityProjects, user);
            }

            // A folder of another name became ProjectSettings, so its unchanged files must be read
            // from the full result tree.
            if (fullCiResultTree == null)
                return false;

            // project settings folder was renamed and now the parent folder is the real project folder
            UpdateNewProjectFromCiResultFullTree(orgId, repId,
                projectSettingsDir.GetFullCmPath(parentNodeCache),
                fullCiResultTree, unityProjects, user);
            return true;
        }

        /// <summary>
        /// Builds an entry from the full checkin result tree. It takes the folder's parent path as
        /// the root and requires both files, otherwise nothing is added. An encrypted version file
        /// adds an encrypted entry without reading the id. An encrypted id clears the version.
        /// </summary>
        static void UpdateNewProjectFromCiResultFullTree(
            uint orgId,
            RepId repId,
            string projectSettingsDirPath,
            TreeNode fullCiResultTree,
            List<UnityProjectInfo> unityProjects,
            SEID user)
        {
            TreeNode projectSettingTreeNode = FindNode.FindNodeForPath(
                projectSettingsDirPath, fullCiResultTree, StringComparison.OrdinalIgnoreCase);

            if (projectSettingTreeNode == null)
                return;

            TreeNode unityVerFile = projectSettingTreeNode.GetChildByName(
                PROJECT_VERSION_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (unityVerFile == null)
                return;

            TreeNode projSettingFile = projectSettingTreeNode.GetChildByName(
                PROJECT_SETTINGS_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (projSettingFile == null)
                return;

            UnityProjectInfo project = new UnityProjectInfo()
            {
                RootPath = CmPath.GetParentStr(projectSettingsDirPath)
            };

            try
            {
                project.EditorVersion = GetUnityVersionFromRevisionData(
                    orgId, repId, unityVerFile.RevInfo.Id, unityVerFile.RevInfo.Size, user);
            }
            catch (CmException ex) when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED")
            {
                project.IsEncrypted = true;
                unityProjects.Add(project);
                return;
            }

            try
            {
                project.ProjectId = GetProjectIdFromRevisionData(
                    orgId, repId, projSettingFile.RevInfo.Id, projSettingFile.RevInfo.Size, user);
            }
            catch (CmException ex) when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED")
            {
                project.EditorVersion = null;
                project.IsEncrypted = true;
            }

            unityProjects.Add(project);
        }

        /// <summary>
        /// Removes every entry rooted at the directory or below it. Iterating backwards keeps the
        /// remaining indices valid during RemoveAt.
        /// </summary>
        static void RemoveUnityProjectsUnderDir(
            ChangedNode dir,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects)
        {
            // performance optimization to avoid all the processing below
            if (unityProjects.Count == 0)
                return;

            // special case. We remove the "ProjectSettings" dir for the root of the repo.
            // This is tried to be deleted very frequently by the AntiVirus. So we don't want to remove all the data
            // for this
            if (unityProjects.Count == 1 && unityProjects[0].RootPath == "/")
                return;

            // Prefix match plus a '/' boundary check. Example: dirPath /Game removes /Game and
            // /Game/Sub but keeps /GameOld, whose character at index 5 is 'O'.
            string dirPath = dir.GetFullCmPath(parentNodeCache);
            for (int i = unityProjects.Count - 1; i >= 0; i--)
            {
                UnityProjectInfo project = unityProjects[i];
                if (!project.RootPath.StartsWith(dirPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (project.RootPath.Length != dirPath.Length &&
                    project.RootPath[dirPath.Length] != '/')
                {
                    continue;
                }

                unityProjects.RemoveAt(i);
            }
        }

        /// <summary>
        /// Re-roots entries that lay under the move source onto the destination. Example: moving
        /// /Old to /New turns /Old/Proj into /New/Proj and leaves /OldX untouched because of the
        /// '/' boundary check.
        /// </summary>
        static void UpdatePathForUnityProjectsUnderDir(
            ChangedNode dir,
            ParentNodeCache<ChangedNode> parentNodeCache,
            List<UnityProjectInfo> unityProjects)
        {
            // performance optimization to avoid all the processing below
            if (unityProjects.Count == 0)
                return;

            // The move source carries the pre-move name and parent, so its path is the old prefix
            // to replace.
            ChangedNode moveSrc = dir.GetMoveReference();

            // special case. We have to take into account that sometimes the side effect of renaming
            // a project is that we get ProjectSettings appear under a QuaRepo.
            if (moveSrc.Name.Equals(PROJECT_SETTINGS_FOLDER_NAME, StringComparison.OrdinalIgnoreCase) &&
                !dir.Name.Equals(PROJECT_SETTINGS_FOLDER_NAME, StringComparison.OrdinalIgnoreCase))
            {
                // A ProjectSettings folder renamed to something else no longer defines a project,
                // so the entry rooted at its former parent is dropped instead of re-rooted.
                if (!parentNodeCache.TryGetParent(moveSrc, out ChangedNode moveSrcParent))
                    return;

                string path = moveSrcParent.GetFullCmPath(parentNodeCache);
                DeleteUnityProjectByPath(path, unityProjects);
                return;
            }

            // special case. We remove the "ProjectSettings" dir for the root of the repo.
            // This is tried to be deleted very frequently by the AntiVirus. So we don't want to remove all the data
            // for this
            if (unityProjects.Count == 1 && unityProjects[0].RootPath == "/")
                return;

            string moveSrcPath = moveSrc.GetFullCmPath(parentNodeCache);
            string dirPath = dir.GetFullCmPath(parentNodeCache);

            foreach (UnityProjectInfo project in unityProjects)
            {
                if (!project.RootPath.StartsWith(moveSrcPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (project.RootPath.Length != moveSrcPath.Length &&
                    project.RootPath[moveSrcPath.Length] != '/')
                {
                    continue;
                }

                project.RootPath = dirPath + project.RootPath.Substring(moveSrcPath.Length);
            }
        }

        /// <summary>
        /// Removes at most one entry, the last case-insensitive match, then stops.
        /// </summary>
        static void DeleteUnityProjectByPath(
            string projectPath,
            List<UnityProjectInfo> unityProjects)
        {
            // go backwards as it's faster to remove items from the end of the list
            for (int i = unityProjects.Count - 1; i >= 0; i--)
            {
                if (!unityProjects[i].RootPath.Equals(projectPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                unityProjects.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// Returns false with an empty setting when the content is encrypted. Other exceptions
        /// propagate to the caller.
        /// </summary>
        static bool TryGetSettingValudFromChanged(
            uint orgId,
            RepId repId,
            ChangedNode fileChgNode,
            Func<TextReader, string> getSetting,
            SEID user,
            out string setting)
        {
            long id = fileChgNode.RevInfo.Id;
            long size = fileChgNode.RevInfo.Size;

            // For a checked-out node with a new revision id, the content just stored by the
            // checkin is read instead of the revision recorded in RevInfo.
            if (fileChgNode.CheckedOut && fileChgNode.CheckinData.NewId != -1)
            {
                id = fileChgNode.CheckinData.NewId;
                size = fileChgNode.CheckinData.Size;
            }

            try
            {
                setting = GetSettingFromDB(orgId, repId, id, size, getSetting, user);
                return true;
            }
            catch (CmException ex)
            when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED")
            {
                setting = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Renames only the first entry whose root matches oldPath exactly; entries below it keep
        /// their paths.
        /// </summary>
        static void UpdateUnityProjectPath(
            string oldPath,
            string newPath,
            List<UnityProjectInfo> unityProjects)
        {
            foreach (UnityProjectInfo project in unityProjects)
            {
                if (!project.RootPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                project.RootPath = newPath;
                return;
            }
        }

        /// <summary>
        /// Converts the legacy version and project id fields into a one-project list rooted at "/".
        /// It returns false, so the caller scans the tree, when the version field is missing or
        /// either field holds the no-project sentinel. Stale legacy fields are deleted unless
        /// readonlyMode is set.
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
            bool bVersionCached = UnityProjectSettingsStorage.TryGetLegacyUnityVersion(
                orgId, repId, csetZeroObjId, out string unityVersion);

            bool bProjectIdCached = UnityProjectSettingsStorage.TryGetLegacyUnityProjectId(
                orgId, repId, csetZeroObjId, out string unityProjectId);

            if (!bVersionCached && !bProjectIdCached)
            {
                unityProjects = null;
                return false;
            }

            // An id without a version cannot form a project, so the lone id field is dropped and
            // the tree is scanned instead.
            if (!bVersionCached)
            {
                if (!readonlyMode)
                    UnityProjectSettingsStorage.TryDeleteLegacyUnityProjectId(orgId, repId);

                unityProjects = null;
                return false;
            }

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

            UnityProjectInfo projectInfo = new UnityProjectInfo() { RootPath = "/" };
            // Either field holding the encrypted sentinel marks the project encrypted, and then
            // neither value is copied.
            projectInfo.IsEncrypted = unityVersion == LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE ||
                                      unityProjectId == LEGACY_ENCRYPTED_UNITY_PROJECT_CACHED_VALUE;

            if (!projectInfo.IsEncrypted)
            {
                projectInfo.EditorVersion = unityVersion;
                // Whatever the id lookup yielded is kept only if it is non-empty and not a
                // sentinel.
                if (IsValidUnityProjectId(unityProjectId))
                    projectInfo.ProjectId = unityProjectId;
            }

            unityProjects = new List<UnityProjectInfo>(1) { projectInfo };

            if (readonlyMode)
                return true;

            // migrate legacy to the new format
            UnityProjectSettingsStorage.SaveUnityProjects(
                orgId, repId, csetZeroObjId, unityProjects, author, trId);

            // remove the legacy fields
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
        /// Breadth-first scan of a full tree. A ProjectSettings folder holding both files becomes a
        /// project and its subtree is skipped. A folder with that name but without both files is
        /// descended like any other. After the first encrypted project, bIsOrgEncrypted makes every
        /// later one encrypted without reading its files.
        /// </summary>
        static List<UnityProjectInfo> GetUnityProjectsFromTree(
            uint orgId,
            RepId repId,
            TreeNode tree,
            SEID user)
        {
            if (tree == null || !tree.HasChildren)
                return new List<UnityProjectInfo>(0);

            List<UnityProjectInfo> result = new List<UnityProjectInfo>();
            ParentNodeCache<TreeNode> parentNodeCache = new ParentNodeCache<TreeNode>();

            Queue<TreeNode> directories = new Queue<TreeNode>();
            directories.Enqueue(tree);

            bool bIsOrgEncrypted = false;
            while (directories.Count > 0)
            {
                TreeNode currentDir = directories.Dequeue();
                if (currentDir.Name.Equals(PROJECT_SETTINGS_FOLDER_NAME, StringComparison.OrdinalIgnoreCase) &&
                    TryGetUnityProjectFromProjectSettingFolder(
                        orgId, repId, currentDir, parentNodeCache,
                        bIsOrgEncrypted, user, out UnityProjectInfo info) && info != null)
                {
                    bIsOrgEncrypted |= info.IsEncrypted;
                    result.Add(info);
                    continue;
                }

                // Only children that have children of their own are queued. Each child's parent is
                // recorded so a project's root path can be built later.
                foreach (TreeNode child in currentDir.Children)
                {
                    if (!child.HasChildren)
                        continue;

                    parentNodeCache.SetNodeParent(child, currentDir);
                    directories.Enqueue(child);
                }
            }

            return result;
        }

        static string GetProjectIdFromRevisionData(
            uint orgId, RepId repId, long revId, long revSize, SEID user)
        {
            return GetSettingFromDB(orgId, repId, revId, revSize,
                ParseUnityProject.CloudProjectId, user);
        }

        /// <summary>
        /// Returns false, with a null project, unless both settings files exist. The root path is
        /// the folder's recorded parent path, or "/" when no parent is recorded.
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
            TreeNode unityVersionFile = dir.GetChildByName(
                PROJECT_VERSION_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (unityVersionFile == null)
                return false;

            TreeNode projectSettingsFile = dir.GetChildByName(
                PROJECT_SETTINGS_FILE_NAME, StringComparison.OrdinalIgnoreCase);

            if (projectSettingsFile == null)
                return false;

            project = new UnityProjectInfo()
            {
                RootPath = parentNodeCache.TryGetParent(dir, out TreeNode parent) ?
                    parent.GetFullCmPath(parentNodeCache) : "/"
            };

            // Content is not read once an earlier project was found encrypted.
            if (bIsOrgEncrypted)
            {
                project.IsEncrypted = true;
                return true;
            }

            try
            {
                project.EditorVersion = GetUnityVersionFromRevisionData(
                    orgId, repId, unityVersionFile.RevInfo.Id, unityVersionFile.RevInfo.Size, user);
            }
            catch (CmException ex) when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED")
            {
                project.IsEncrypted = true;
                return true;
            }

            try
            {
                project.ProjectId = GetProjectIdFromRevisionData(
                    orgId, repId, projectSettingsFile.RevInfo.Id, projectSettingsFile.RevInfo.Size, user);
                return true;
            }
            catch (CmException ex) when (ex.KeyMessage == "SERVER_ENCRYPTION_NEEDED")
            {
                // The version was readable but the id was not, so the version is dropped to keep
                // encrypted entries uniform.
                project.EditorVersion = null;
                project.IsEncrypted = true;
                return true;
            }
        }

        static string GetUnityVersionFromRevisionData(
            uint orgId, RepId repId, long revId, long revSize, SEID user)
        {
            return GetSettingFromDB(orgId, repId, revId, revSize,
                ParseUnityProject.UnityVersion, user);
        }

        /// <summary>
        /// Streams a revision's content to the parser and returns its result. Size 0 returns an
        /// empty string without parsing.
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

            // Content above 8 * 1024 * 1024 = 8,388,608 bytes goes through a temporary file opened
            // with DeleteOnClose instead of a pooled buffer. The stream is rewound to 0 before
            // parsing.
            if (revSize > 8 * 1024 * 1024)
            {
                using (FileStream fs = new FileStream(
                    TempPath.GetTempFilePath(),
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    4096, // Default buffer size
                    FileOptions.DeleteOnClose))
                {
                    DataFromDB.WriteToStream(orgId, repId, revId, fs, user);
                    fs.Flush();
                    fs.Position = 0;

                    using (StreamReader reader = new System.IO.StreamReader(fs))
                    {
                        return getSetting(reader);
                    }
                }
            }

            // The cast to int is within range because sizes above 8 MiB took the branch above.
            byte[] revBuff = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime((int)revSize);

            try
            {
                 using (MemoryStream memoryStream = new MemoryStream(revBuff))
                 {
                     DataFromDB.WriteToStream(orgId, repId, revId, memoryStream, user);
                     memoryStream.Flush();
                     // Trimming the length to the bytes written means the reader sees only the
                     // revision content, whatever the size of the buffer behind the stream.
                     memoryStream.SetLength(memoryStream.Position);
                     memoryStream.Position = 0;

                     using (StreamReader reader = new System.IO.StreamReader(memoryStream))
                     {
                         return getSetting(reader);
                     }
                 }
            }
            finally
            {
                // The pooled buffer goes back to the pool even when the read or the parse throws.
                FlexibleBufferPool.Shared.ReturnBuffer(revBuff);
            }
        }
    }
}
