/*
 * Builds the ChangeInfo records for status entries, holding flags, full path, data type, new
 * content and protection on the cloud workspace, and old revision content on the uvcs server.
 * Private entries carry only new content, and deleted or locally deleted entries carry only old
 * content. FromType always fills new content but fills old content only for Changed, CheckedOut or
 * Replaced. When a changed node exists, the old revision and protection come from its replaced
 * values if those are set, so a replaced item reports what was there before the replacement.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Status
{
    internal static class BuildChange
    {
        /// <summary>
        /// Private items exist only on the cloud workspace, so the path is stored as given and no
        /// uvcs content is attached.
        /// </summary>
        internal static ChangeInfo FromPrivate(
            string path,
            TreeNode cloudWkNode)
        {
            return new ChangeInfo
            {
                ChangeTypes = ChangeTypes.Private,
                Path = path,
                DataType = cloudWkNode.RevInfo.Type,
                NewContentOnCloudWorkspace = cloudWkNode.RevInfo,
                NewItemFsProtection = cloudWkNode.ItemFSProtection
                
            };
        }

        /// <summary>
        /// The changed node is preferred when present, because its replaced revision and protection
        /// describe the content before local edits; otherwise the uvcs workspace node is the
        /// source.
        /// </summary>
        internal static ChangeInfo FromLocallyDeleted(
            string uvcsConnectionRootPath,
            string uvcsRelativePath,
            string uvcsServer,
            RepId uvcsRepId,
            TreeNode uvcsWkChild,
            WorkspaceTreeChangedNode uvcsChangedChild)
        {
            return new ChangeInfo
            {
                ChangeTypes = ChangeTypes.LocallyDeleted,
                Path = GetFullPathFromUvcsPath.For(
                    uvcsConnectionRootPath, uvcsRelativePath),
                DataType = uvcsChangedChild == null ?
                    uvcsWkChild.RevInfo.Type : uvcsChangedChild.RevInfo.Type,
                OldContentOnUvcs = new ChangeInfo.UvcsContentInfo
                {
                    Server = uvcsServer,
                    RepId = uvcsRepId,
                    RevisionInfo = uvcsChangedChild == null ?
                        uvcsWkChild.RevInfo :
                        GetOldContentRevisionFromChangedNode(uvcsChangedChild)
                },
                OldItemFsProtection = uvcsChangedChild == null
                    ? uvcsWkChild.ItemFSProtection
                    : GetOldContentFsProtectionsFromChangedNode(uvcsChangedChild)
            };
        }

        /// <summary>
        /// Unlike FromLocallyDeleted, this builder has no workspace-node fallback, so
        /// uvcsChangedChild must be non-null because every field reads from it.
        /// </summary>
        internal static ChangeInfo FromDeleted(
            string uvcsConnectionRootPath,
            string uvcsRelativePath,
            string uvcsServer,
            RepId uvcsRepId,
            WorkspaceTreeChangedNode uvcsChangedChild)
        {
            return new ChangeInfo
            {
                ChangeTypes = ChangeTypes.Deleted,
                Path = GetFullPathFromUvcsPath.For(
                    uvcsConnectionRootPath, uvcsRelativePath),
                DataType = uvcsChangedChild.RevInfo.Type,
                OldContentOnUvcs = new ChangeInfo.UvcsContentInfo
                {
                    Server = uvcsServer,
                    RepId = uvcsRepId,
                    RevisionInfo = GetOldContentRevisionFromChangedNode(uvcsChangedChild)
                },
                OldItemFsProtection = GetOldContentFsProtectionsFromChangedNode(uvcsChangedChild)
            };
        }

        internal static ChangeInfo FromType(
            ChangeTypes changeTypes,
            string uvcsConnectionRootPath,
            string uvcsRelativePath,
            string uvcsServer,
            RepId uvcsRepId,
            TreeNode cloudWkNode,
            TreeNode uvcsWkNode,
            WorkspaceTreeChangedNode uvcsChangedNode,
            SearchMovedSourcePath searchMovedSrcPath)
        {
            ChangeInfo result = new ChangeInfo
            {
                ChangeTypes = changeTypes,
                Path = GetFullPathFromUvcsPath.For(
                    uvcsConnectionRootPath, uvcsRelativePath)
            };

            // OldPath is resolved only for moves; searchMovedSrcPath maps the changed node back to
            // its source relative path, so uvcsChangedNode must be non-null whenever Moved is set.
            if (changeTypes.ContainsAny(ChangeTypes.Moved))
            {
                result.OldPath = GetFullPathFromUvcsPath.For(
                    uvcsConnectionRootPath,
                    searchMovedSrcPath.GetSourcePath(uvcsChangedNode));
            }

            // The data type comes from the uvcs side when it exists, and falls back to the cloud
            // node for items that uvcs lacks.
            result.DataType = uvcsWkNode == null ?
                cloudWkNode.RevInfo.Type : uvcsWkNode.RevInfo.Type;

            result.NewContentOnCloudWorkspace = cloudWkNode.RevInfo;

            result.NewItemFsProtection = cloudWkNode.ItemFSProtection;
            
            // Entries flagged only Added, Moved, Copied, Cloaked and the like return without
            // OldContentOnUvcs or OldItemFsProtection, so both stay null.
            if (!changeTypes.ContainsAny(ChangeTypes.Changed |
                    ChangeTypes.CheckedOut | ChangeTypes.Replaced))
            {
                return result;
            }

            result.OldContentOnUvcs = new ChangeInfo.UvcsContentInfo
            {
                Server = uvcsServer,
                RepId = uvcsRepId,
                RevisionInfo = uvcsChangedNode == null
                    ? uvcsWkNode.RevInfo
                    : GetOldContentRevisionFromChangedNode(uvcsChangedNode)
            };

            result.OldItemFsProtection = uvcsChangedNode == null
                ? uvcsWkNode.ItemFSProtection
                : GetOldContentFsProtectionsFromChangedNode(uvcsChangedNode);
            
            return result;
        }

        static int GetOldContentFsProtectionsFromChangedNode(WorkspaceTreeChangedNode changedNode)
        {
            // Any value other than -2 is taken as a recorded replaced protection; -2 falls back to
            // the node's own protection.
            if (changedNode.ReplacedFsProtection != -2)
            {
                return changedNode.ReplacedFsProtection;
            }
            
            return changedNode.ItemFSProtection;
        }
        
        static RevisionInfo GetOldContentRevisionFromChangedNode(
            WorkspaceTreeChangedNode changedNode)
        {
            // The replaced revision wins when set, so the old content is the revision from before
            // the replacement.
            return changedNode.ReplacedRevInfo ?? changedNode.RevInfo;
        }
    }

    /// <summary>
    /// Fields a builder does not assign stay null; for example, private entries have no OldPath,
    /// OldContentOnUvcs or OldItemFsProtection.
    /// </summary>
    public class ChangeInfo
    {
        public string Path;
        public string OldPath;
        public ChangeTypes ChangeTypes;
        public EnumRevisionType DataType;
        public RevisionInfo NewContentOnCloudWorkspace;
        public UvcsContentInfo OldContentOnUvcs;
        public int? NewItemFsProtection;
        public int? OldItemFsProtection;

        public class UvcsContentInfo
        {
            public string Server;
            public RepId RepId;
            public RevisionInfo RevisionInfo;
        }
    }
}
