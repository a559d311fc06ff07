/*
 * Collects diff entries for a code review view into per-kind lists: merged, changed, added, moved,
 * deleted, and protection-only changes. Entries reached through merge links also go into
 * MergedDifferenceSet groups keyed by link and repository. Every Add method appends to one raw
 * list, which backs Count, enumeration and GetFirstRepositorySpec, so an entry added through
 * several calls appears there once per call. Entries are built by CreateCodeReviewEntryFromDiff
 * through the adapter and must then be passed to an Add method. CalculateReplaceMoved reads only
 * the raw list, so it covers only entries added before it is called.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

namespace PlasticGui.Diff
{
    public class DiffViewDifferencesSet : IEnumerable {
        public List<DiffViewEntry> Merged;
        public List<DiffViewEntry> Changed;
        public List<DiffViewEntry> Added;
        public List<DiffViewEntry> Moved;
        public List<DiffViewEntry> Deleted;
        /// <summary>
        /// Changed entries whose two sides share a revision id but differ in file system
        /// protection; see OnlyFsProtectionChanged.
        /// </summary>
        public List<DiffViewEntry> FsProtectionChanged;

        public List<RefactorDifferencesSet> RefactorGroups;

        public IEnumerable<MergedDifferenceSet> Merges { get { return mMergedDiffs.Values; } }
        /// <summary>
        /// Counts additions, not distinct entries: an entry put in a top-level list and in two
        /// merge groups counts three times.
        /// </summary>
        public int Count { get { return mRawListOfChanges.Count; } }

        public DiffViewDifferencesSet(
            WorkspaceInfo wkInfo,
            BranchResolver brResolver)
        {
            Merged = new List<DiffViewEntry>();
            Changed = new List<DiffViewEntry>();
            Added = new List<DiffViewEntry>();
            Moved = new List<DiffViewEntry>();
            Deleted = new List<DiffViewEntry>();
            FsProtectionChanged = new List<DiffViewEntry>();
            RefactorGroups = new List<RefactorDifferencesSet>();

            mRawListOfChanges = new List<DiffViewEntry>();

            // A null workspace gives the adapter a null client path.
            mAdapter = new DiffViewEntryClientDiffAdapter(
                brResolver,
                new FileTypeChecker(GlobalConfig.Instance, wkInfo, true),
                wkInfo == null ? null : wkInfo.ClientPath);
        }

        /// <summary>
        /// Adapts one difference into an entry and attaches the mount and difference to it. The
        /// entry is not stored anywhere, so the caller must hand it to an Add method afterwards.
        /// </summary>
        public DiffViewEntry CreateCodeReviewEntryFromDiff(
            MountPointWithPath mountPointWithPath, Difference diff)
        {
            DiffViewEntry result = mAdapter.Adapt(mountPointWithPath.Mount, diff);

            result.MountPointWithPath = mountPointWithPath;
            result.Difference = diff;

            return result;
        }

        public void AddChanged(DiffViewEntry entry)
        {
            // Protection-only changes go to their own list instead of Changed, but both paths
            // still record the entry in the raw list.
            if (OnlyFsProtectionChanged(entry))
            {
                FsProtectionChanged.Add(entry);
                mRawListOfChanges.Add(entry);
                return;
            }

            Changed.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddAdded(DiffViewEntry entry)
        {
            Added.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddDeleted(DiffViewEntry entry)
        {
            Deleted.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddMoved(DiffViewEntry entry)
        {
            Moved.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddMerged(DiffViewEntry entry)
        {
            Merged.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddMergeAdded(
            LinkRealizationInfo link,
            DiffViewEntry entry,
            string branchName)
        {
            MergedDifferenceSet mergedSet = GetMergedDiffSet(
                link, entry.RepSpec, branchName);

            mergedSet.MergeAdded.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        /// <summary>
        /// For each moved code-review entry in the raw list, asks the adapter for a changed entry
        /// at the same mount and right-side revision. When one exists, its left and right sides are
        /// copied onto the moved entry; otherwise the moved entry is left as it is.
        /// </summary>
        public void CalculateReplaceMoved()
        {
            foreach (DiffViewEntry entry in mRawListOfChanges)
            {
                if (!(entry is MovedCodeReviewEntry))
                    continue;

                DiffViewEntry changedEntry =
                    mAdapter.GetChanged(entry.Mount, entry.Right.Revision);

                if (changedEntry == null)
                    continue;

                entry.Left = changedEntry.Left;
                entry.Right = changedEntry.Right;
            }
        }

        public void AddMergeChanged(
            LinkRealizationInfo link,
            DiffViewEntry entry,
            string branchName)
        {
            MergedDifferenceSet mergedSet =
                GetMergedDiffSet(link, entry.RepSpec, branchName);

            mergedSet.MergeChanged.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        /// <summary>
        /// This overload files the entry under a merge group rather than the top-level Merged list.
        /// </summary>
        public void AddMerged(
            LinkRealizationInfo link,
            DiffViewEntry entry,
            string branchName)
        {
            MergedDifferenceSet mergedSet =
                GetMergedDiffSet(link, entry.RepSpec, branchName);

            mergedSet.Merged.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddMergeMoved(
            LinkRealizationInfo link,
            DiffViewEntry entry,
            string branchName)
        {
            MergedDifferenceSet mergedSet =
                GetMergedDiffSet(link, entry.RepSpec, branchName);

            mergedSet.MergeMoved.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        public void AddMergeDeleted(
            LinkRealizationInfo link,
            DiffViewEntry entry,
            string branchName)
        {
            MergedDifferenceSet mergedSet =
                GetMergedDiffSet(link, entry.RepSpec, branchName);

            mergedSet.MergeDeleted.Add(entry);
            mRawListOfChanges.Add(entry);
        }

        /// <summary>
        /// Returns null when nothing has been added; otherwise returns the repository of the first
        /// entry added through any Add method.
        /// </summary>
        public RepositorySpec GetFirstRepositorySpec()
        {
            if (mRawListOfChanges.Count == 0)
                return null;

            DiffViewEntry entry = mRawListOfChanges[0];
            return entry.RepSpec;
        }

        public DiffViewDifferencesSet CreateCopy()
        {
            // Passing nulls builds a throwaway adapter, which is replaced below by this set's
            // adapter.
            DiffViewDifferencesSet cpy = new DiffViewDifferencesSet(null, null);
            cpy.Merged = new List<DiffViewEntry>(Merged);
            cpy.Changed = new List<DiffViewEntry>(Changed);
            cpy.Added = new List<DiffViewEntry>(Added);
            cpy.Moved = new List<DiffViewEntry>(Moved);
            cpy.Deleted = new List<DiffViewEntry>(Deleted);
            cpy.FsProtectionChanged = new List<DiffViewEntry>(FsProtectionChanged);
            cpy.RefactorGroups = new List<RefactorDifferencesSet>(RefactorGroups);

            cpy.mAdapter = mAdapter;
            // The dictionary is new, but its MergedDifferenceSet values are the same objects.
            // Adding to an existing group through the copy therefore also changes the original.
            cpy.mMergedDiffs = new Dictionary<string, MergedDifferenceSet>(mMergedDiffs);
            cpy.mRawListOfChanges = new List<DiffViewEntry>(mRawListOfChanges);

            return cpy;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return mRawListOfChanges.GetEnumerator();
        }

        MergedDifferenceSet GetMergedDiffSet(
            LinkRealizationInfo link, RepositorySpec repSpec, string branchName)
        {
            // The key joins the link id and the repository text, e.g. link id 42 gives "42@"
            // followed by the repository's string. The branch name from the first call for a key
            // is kept, even if later calls pass a different one.
            string linkKey = link.Id.ToString() + "@" + repSpec.ToString();

            if (mMergedDiffs.ContainsKey(linkKey))
                return mMergedDiffs[linkKey];

            MergedDifferenceSet result = new MergedDifferenceSet();
            result.Link = link;
            result.RepSpec = repSpec;
            result.BranchName = branchName;

            mMergedDiffs[linkKey] = result;

            return result;
        }

        /// <summary>
        /// True only when protections differ and both revisions exist with the same id. E.g. ids 7
        /// and 7 with different protections gives true; ids 7 and 8 gives false; a missing revision
        /// on either side gives false.
        /// </summary>
        bool OnlyFsProtectionChanged(DiffViewEntry entry)
        {
            if (entry.Left.FsProtection == entry.Right.FsProtection)
                return false;
            if (entry.Left.Revision == null ||
                entry.Right.Revision == null)
                return false;

            return entry.Left.Revision.Id == entry.Right.Revision.Id;
        }

        Dictionary<string, MergedDifferenceSet> mMergedDiffs =
            new Dictionary<string, MergedDifferenceSet>();

        DiffViewEntryClientDiffAdapter mAdapter;
        /// <summary>
        /// Every added entry in order of addition, including repeats; the source for Count,
        /// enumeration, GetFirstRepositorySpec and CalculateReplaceMoved.
        /// </summary>
        List<DiffViewEntry> mRawListOfChanges;
    }
}
