/*
 * Turns Difference results into DiffViewEntry objects through a DiffViewEntryBuilder, picking the
 * factory method from the difference's status and whether it is an xlink change. For ordinary
 * items the data type comes from RevisionType.GetType, using the workspace path of the item when a
 * workspace path is configured. Changed non-xlink entries are also indexed by mount and right-hand
 * revision id, so GetChanged can find them until Clear empties the index.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using Codice.Client.Common;

using WorkspacePath = Codice.Client.Common.WorkspacePath;
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.BaseCommands.Differences
{
    public class DiffViewEntryClientDiffAdapter
    {
        public DiffViewEntryClientDiffAdapter(
            BranchResolver brResolver,
            FileTypeChecker fileTypeChecker,
            string wkPath)
        {
            mBuilder = new DiffViewEntryBuilder(brResolver);
            mFileTypeChecker = fileTypeChecker;
            mWkPath = wkPath;
        }

        public void Clear()
        {
            mChangedByRevIdByMount.Clear();
        }

        /// <summary>
        /// Only Changed, Added, Deleted and Moved are adapted; any other status returns null.
        /// </summary>
        public DiffViewEntry Adapt(MountPoint mount, Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Changed:
                    return CreateChangedReviewEntry(mount, diff as DiffChanged);
                case Difference.DiffNodeStatus.Added:
                    return CreateAddedReviewEntry(mount, diff as DiffChanged);
                case Difference.DiffNodeStatus.Deleted:
                    return CreateDeletedReviewEntry(mount, diff as DiffChanged);
                case Difference.DiffNodeStatus.Moved:
                    return CreateMovedReviewEntry(mount, diff as DiffMoved);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the mount has no recorded changes or the revision id is not among
        /// them.
        /// </summary>
        public DiffViewEntry GetChanged(MountPoint mount, RevisionInfo revInfo)
        {
            Dictionary<long, DiffViewEntry> changedByRevId;
            if (!mChangedByRevIdByMount.TryGetValue(mount.Id, out changedByRevId))
                return null;

            DiffViewEntry foundChange;
            if (changedByRevId.TryGetValue(revInfo.Id, out foundChange))
                return foundChange;

            return null;
        }

        public void SetFileTypeChecker(FileTypeChecker fileTypeChecker)
        {
            mFileTypeChecker = fileTypeChecker;
        }

        DiffViewEntry CreateChangedReviewEntry(MountPoint mount, DiffChanged node)
        {
            if (node is DiffXlinkChanged)
            {
                var xlinkNode = node as DiffXlinkChanged;

                // When only the xlink's protection changed, the current xlink is used on both
                // sides, so the entry differs only by protection.
                var baseXlink = xlinkNode.IsContentChanged ?
                    xlinkNode.BaseXlink :
                    xlinkNode.Xlink;

                return mBuilder.CreateXlinkChangedWithFsProtReviewEntry(
                    mount,
                    xlinkNode.Xlink,
                    baseXlink,
                    node.ItemFSProtection,
                    node.BaseItemFSProtection,
                    node.Path);
            }

            // For a permission-only change both sides get the same revision: equal hashes mean
            // only the protections (for example 420 against 493) can make the entry Different.
            RevisionInfo baseRev = node.OnlyChangedItemFsProtection
                ? node.RevInfo : node.Base;

            DiffViewEntry change = mBuilder.CreateChangedWithFsProtReviewEntry(
                mount,
                node.RevInfo,
                baseRev,
                node.ItemFSProtection,
                node.BaseItemFSProtection,
                node.Path,
                RevisionType.GetType(
                    GetClientPath(mWkPath, node.Path), node.RevInfo.Type, mFileTypeChecker),
                false);

            // Only non-xlink changed entries are indexed; the xlink branch above returns without
            // recording.
            AddChanged(change);

            return change;
        }

        DiffViewEntry CreateAddedReviewEntry(MountPoint mount, DiffChanged node)
        {
            if (node is DiffXlinkChanged)
            {
                return mBuilder.CreateXlinkAddedReviewEntry(
                    mount,
                    ((DiffXlinkChanged)node).Xlink,
                    node.Path);
            }

            return mBuilder.CreateAddedReviewEntry(
                    mount,
                    node.RevInfo,
                    node.Path,
                    RevisionType.GetType(GetClientPath(
                        mWkPath, node.Path), node.RevInfo.Type, mFileTypeChecker),
                    false);
        }

        DiffViewEntry CreateDeletedReviewEntry(MountPoint mount, DiffChanged node)
        {
            if (node is DiffXlinkChanged)
            {
                return mBuilder.CreateXlinkDeletedReviewEntry(mount,
                    ((DiffXlinkChanged)node).Xlink,
                    node.Path);
            }

            return mBuilder.CreateDeletedReviewEntry(
                    mount,
                    node.RevInfo,
                    node.Path,
                    RevisionType.GetType(GetClientPath(
                        mWkPath, node.Path), node.RevInfo.Type, mFileTypeChecker));
        }

        MovedCodeReviewEntry CreateMovedReviewEntry(MountPoint mount, DiffMoved node)
        {
            // The data type comes from node.Path, while the entry itself uses DstPath and SrcPath.
            return mBuilder.CreateMovedReviewEntry(
                    mount,
                    node.RevInfo,
                    node.DstPath,
                    node.SrcPath,
                    RevisionType.GetType(
                        GetClientPath(mWkPath, node.Path), node.RevInfo.Type, mFileTypeChecker));
        }

        /// <summary>
        /// Entries without a right-side revision or a mount are not indexed; a second entry with
        /// the same revision id on the same mount makes Dictionary.Add throw.
        /// </summary>
        void AddChanged(DiffViewEntry change)
        {
            if (change.Right.Revision == null ||
                change.Mount == null)
                return;

            Dictionary<long, DiffViewEntry> changedByRevId;
            if (!mChangedByRevIdByMount.TryGetValue(
                change.Mount.Id, out changedByRevId))
            {
                changedByRevId = new Dictionary<long, DiffViewEntry>();
                mChangedByRevIdByMount.Add(change.Mount.Id, changedByRevId);
            }

            changedByRevId.Add(change.Right.Revision.Id, change);
        }

        /// <summary>
        /// With no workspace path the repository path is used unchanged; otherwise it is converted
        /// to a workspace path using the platform's directory separator.
        /// </summary>
        static string GetClientPath(string wkPath, string nodePath)
        {
            if (wkPath == null)
                return nodePath;

            return WorkspacePath.GetWorkspacePathFromCmPath(
                wkPath, nodePath, Path.DirectorySeparatorChar);
        }

        DiffViewEntryBuilder mBuilder;
        FileTypeChecker mFileTypeChecker;

        /// <summary>
        /// Maps each mount to its changed entries keyed by right-hand revision id, filled by
        /// AddChanged and emptied by Clear.
        /// </summary>
        readonly Dictionary<MountPointId, Dictionary<long, DiffViewEntry>> mChangedByRevIdByMount =
            new Dictionary<MountPointId, Dictionary<long, DiffViewEntry>>();
        readonly string mWkPath;
    }
}
