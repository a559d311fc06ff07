/*
 * Classifies items modified on both merge sides and writes each into the shared MergeTreeResult.
 * An item can become a discarded change, a file-system protection update, a file modified only on
 * source, a file conflict or an xlink conflict. MatchDifferences groups source changes under the
 * destination change with the same item id, and each matched pair is sorted by whether source
 * content really changed, whether destination content changed, and whether both ended with the
 * same content. Protection changes are merged onto the source difference along the way, three-way
 * against the source base when the two sides differ. Source changes with no destination
 * counterpart are handled afterwards on their own.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal class FileConflictsSearcher
    {
        internal FileConflictsSearcher(
            MergeTreeResult result,
            bool bMultipleDiffsPerItem)
        {
            mResult = result;
        }

        internal void FindFileConflicts(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            // Copies are made because MatchDifferences removes matched entries from the source
            // list.
            List<DiffChanged> srcChanges = new List<DiffChanged>(srcDiffs.GetModified());
            List<DiffChanged> dstChanges = new List<DiffChanged>(dstDiffs.GetModified());

            MatchedDiffResult matchedDiffResult = MatchDifferences(
                srcChanges, dstChanges);

            foreach (MatchedDiff matchedDiff in matchedDiffResult.MatchedDiffs)
            {
                List<DiffChanged> matchedSrcDiffs = matchedDiff.SrcDiffs;
                DiffChanged dstDiff = matchedDiff.DstDiff;

                // A destination change that no source change matched still yields a MatchedDiff,
                // with SrcDiffs left null.
                if (matchedSrcDiffs == null || matchedSrcDiffs.Count == 0)
                    continue;

                foreach (DiffChanged srcDiff in matchedSrcDiffs)
                {
                    // With no effective source content change, the change is recorded as discarded
                    // if the diff still flags one, and only the protection change, if any, is
                    // carried over. Several source diffs may share one destination diff here.
                    if (!SameContentChecker.IsContentChanged(srcDiff))
                    {
                        if (srcDiff.IsContentChanged)
                            AddDiscardedChange(srcDiff);

                        ProcessItemFSConflict(srcDiff, dstDiff);
                        // many to one, this means that the item (and its content)
                        // has been changed by several differences (i.e. xlink lost, xlink ondisk)
                        continue;
                    }

                    // When only the source content changed, the destination protection is merged
                    // onto the source diff and the item is treated as modified on source alone.
                    if (!SameContentChecker.IsContentChanged(dstDiff))
                    {
                        MergeFsProtectionChangesOnSrcDiff(srcDiff, dstDiff);
                        ProcessModifiedOnSource(srcDiff);
                        continue;
                    }

                    // Both sides ended with identical content, so the content change is discarded
                    // just as an unchanged one would be.
                    if (SameContentChecker.IsSameContent(srcDiff, dstDiff))
                    {
                        AddDiscardedChange(srcDiff);
                        ProcessItemFSConflict(srcDiff, dstDiff);
                        continue;
                    }

                    // This is a real content conflict, so the merged protection is written to both
                    // diffs and either outcome carries it.
                    MergeFsProtectionChangesOnSrcDiff(srcDiff, dstDiff);
                    dstDiff.SetItemFSProtection(srcDiff.ItemFSProtection);

                    ProcessContentConflict(srcDiff, dstDiff);
                }
            }

            // Source changes with no destination match cannot conflict. Those without an effective
            // content change only contribute a protection update or a discard warning.
            foreach (DiffChanged srcDiff in matchedDiffResult.UnmatchedSrcDiffs)
            {
                if (SameContentChecker.IsContentChanged(srcDiff))
                {
                    ProcessModifiedOnSource(srcDiff);
                    continue;
                }

                if (srcDiff.IsItemFSProtectionChanged)
                    mResult.FSProtectionsToApply.Add(srcDiff);

                if (srcDiff.IsContentChanged)
                    AddDiscardedChange(srcDiff);
            }
        }

        /// <summary>
        /// Does nothing unless the source changed the protection, and clears the content change so
        /// that only the protection is applied. If the destination left the protection unchanged,
        /// the source value is applied. Equal values are discarded with a warning. Different values
        /// are merged three-way and applied.
        /// </summary>
        void ProcessItemFSConflict(
            DiffChanged srcDiff,
            DiffChanged dstDiff)
        {
            if (!srcDiff.IsItemFSProtectionChanged)
                return;

            srcDiff.CleanContentChange();

            if (!dstDiff.IsItemFSProtectionChanged)
            {
                mResult.FSProtectionsToApply.Add(srcDiff);
                return;
            }

            if (srcDiff.ItemFSProtection == dstDiff.ItemFSProtection)
            {
                // the mod fs protection conflict is discarded
                AddDiscardedFsProtectionChange(srcDiff);
                return;
            }

            srcDiff.SetItemFSProtection(
                MergeItemFSProtections(srcDiff, dstDiff));

            mResult.FSProtectionsToApply.Add(srcDiff);
        }

        /// <summary>
        /// Unlike ProcessItemFSConflict, this only updates srcDiff's protection and queues nothing
        /// to apply. When only the destination changed it, the source diff takes the destination
        /// value; otherwise equal values are discarded and different ones merged.
        /// </summary>
        void MergeFsProtectionChangesOnSrcDiff(
            DiffChanged srcDiff,
            DiffChanged dstDiff)
        {
            if (!dstDiff.IsItemFSProtectionChanged)
                return;

            if (!srcDiff.IsItemFSProtectionChanged)
            {
                srcDiff.SetItemFSProtection(dstDiff.ItemFSProtection);
                return;
            }

            if (srcDiff.ItemFSProtection == dstDiff.ItemFSProtection)
            {
                // the mod fs protection conflict is discarded
                AddDiscardedFsProtectionChange(srcDiff);
                return;
            }

            srcDiff.SetItemFSProtection(
                MergeItemFSProtections(srcDiff, dstDiff));
        }

        /// <summary>
        /// A copied writable xlink becomes a WritableXlinkConflict with no destination side.
        /// Everything else is recorded in FilesModifiedOnSource as a FileConflict with a null
        /// destination.
        /// </summary>
        void ProcessModifiedOnSource(DiffChanged srcDiff)
        {
            if (!XlinkChecker.IsWritableXlinkCopied(srcDiff))
            {
                mResult.FilesModifiedOnSource.Add(
                    new FileConflict(srcDiff, null));
                return;
            }

            DiffXlinkChanged srcXlinkDiff = srcDiff as DiffXlinkChanged;

            ConflictListOperations.AddConflict(
                mResult.WritableXlinkConflicts,
                new WritableXlinkConflict(srcXlinkDiff, null));
        }

        void ProcessContentConflict(
            DiffChanged srcDiff,
            DiffChanged dstDiff)
        {
            // A destination with revision info gives an ordinary file conflict. Without it, both
            // diffs are handled as xlink changes and sorted by IsWritableConflict.
            if (dstDiff.RevInfo != null)
            {
                mResult.FileConflicts.Add(new FileConflict(srcDiff, dstDiff));
                return;
            }

            DiffXlinkChanged srcXlinkDiff = srcDiff as DiffXlinkChanged;
            DiffXlinkChanged dstXlinkDiff = dstDiff as DiffXlinkChanged;

            MergeConflictArray array;
            DirectoryConflict conflict;

            if (IsWritableConflict(srcXlinkDiff, dstXlinkDiff))
            {
                conflict = new WritableXlinkConflict(srcXlinkDiff, dstXlinkDiff);
                array = mResult.WritableXlinkConflicts;
            }
            else
            {
                conflict = new ReadonlyXlinkConflict(srcXlinkDiff, dstXlinkDiff);
                array = mResult.ReadonlyXlinkConflicts;
            }

            ConflictListOperations.AddConflict(array, conflict);
        }

        /// <summary>
        /// Three-way merge of the protection values, using the source diff's base value as the
        /// common ancestor.
        /// </summary>
        int MergeItemFSProtections(
            Difference srcDiff,
            Difference dstDiff)
        {
            return Common.Merge.MergeFsProtections.Merge(
                srcDiff.BaseItemFSProtection,
                srcDiff.ItemFSProtection,
                dstDiff.ItemFSProtection);
        }

        /// <summary>
        /// Two xlinks count as a writable conflict only when both are writable and point to the
        /// same target. Their relative-server and relative-repository flags must match, and fixed
        /// repository names and servers must be equal where they are used.
        /// </summary>
        bool IsWritableConflict(
            DiffXlinkChanged srcDiff,
            DiffXlinkChanged dstDiff)
        {
            if (!srcDiff.Xlink.Writable ||
                !dstDiff.Xlink.Writable)
                return false;

            if (srcDiff.Xlink.RelativeServer != dstDiff.Xlink.RelativeServer)
                return false;

            if (srcDiff.Xlink.RelativeRepository != dstDiff.Xlink.RelativeRepository)
                return false;

            // Because both flags already match, this holds when both xlinks are relative in server
            // and repository, which leaves nothing more to compare.
            if (srcDiff.Xlink.RelativeRepository && dstDiff.Xlink.RelativeServer)
                return true;

            // A missing repository spec matches only another missing one.
            if (srcDiff.Xlink.RepSpec == null)
                return dstDiff.Xlink.RepSpec == null;

            if (dstDiff.Xlink.RepSpec == null)
                return false;

            // Repository names are compared only when they are not relative, and servers only when
            // they are not relative.
            if (!srcDiff.Xlink.RelativeRepository &&
                srcDiff.Xlink.RepSpec.Name != dstDiff.Xlink.RepSpec.Name)
                return false;

            return srcDiff.Xlink.RelativeServer ||
                srcDiff.Xlink.RepSpec.Server == dstDiff.Xlink.RepSpec.Server;
        }

        void AddDiscardedChange(DiffChanged srcDiff)
        {
            LogDiscardedByContent(srcDiff);
            mResult.DiscardedChangedsWarnings.Add(srcDiff);
        }

        /// <summary>
        /// Skips formatting when info logging is off. Xlink diffs are logged by path and xlink
        /// GUID, other diffs by path and revision id.
        /// </summary>
        void LogDiscardedByContent(DiffChanged srcDiff)
        {
            if (!mLog.IsInfoEnabled())
                return;

            if (XlinkChecker.IsXlinkDiff(srcDiff))
            {
                mLog.InfoFormat("The xlink's change for the item {0} ({1}) was discarded because it is already loaded on destination",
                    srcDiff.Path,
                    XlinkChecker.GetXlinkFromDiff(srcDiff).GUID);
                return;
            }

            mLog.InfoFormat("The file's change for the item {0} (revid:{1}) was discarded becausethe revision content is already loaded on destination",
                srcDiff.Path, srcDiff.RevInfo.Id);
        }

        /// <summary>
        /// Logs without checking IsInfoEnabled first, unlike LogDiscardedByContent.
        /// </summary>
        void AddDiscardedFsProtectionChange(DiffChanged srcDiff)
        {
            mLog.InfoFormat(
               "The item FS protection conflict for the item {0} was discarded because the destination has the same one",
                srcDiff.Path);
            mResult.DiscardedFSProtectionsWarnings.Add(srcDiff);
        }

        /// <summary>
        /// Destination item ids must be distinct, since Dictionary.Add throws on a duplicate key.
        /// Source diffs are scanned backwards and removed once matched, and Insert(0) in
        /// AddMatchedDiff restores their original order. Example: source [x1, y, x2] with
        /// destination x gives SrcDiffs [x1, x2] and unmatched [y].
        /// </summary>
        MatchedDiffResult MatchDifferences(
            List<DiffChanged> srcDiffs,
            List<DiffChanged> dstDiffs)
        {
            Dictionary<object, MatchedDiff> matchedDiffs =
                new Dictionary<object, MatchedDiff>();

            foreach(DiffChanged diff in dstDiffs)
                matchedDiffs.Add(diff.ItemId, new MatchedDiff(diff));

            for (int i = srcDiffs.Count - 1; i >= 0; i--)
            {
                DiffChanged diff = srcDiffs[i];

                MatchedDiff matchedDiff;
                if (!matchedDiffs.TryGetValue(diff.ItemId, out matchedDiff))
                    continue;

                matchedDiff.AddMatchedDiff(diff);
                srcDiffs.RemoveAt(i);
            }

            MatchedDiffResult result = new MatchedDiffResult();
            result.MatchedDiffs = new List<MatchedDiff>( matchedDiffs.Values );

            result.UnmatchedSrcDiffs = new List<DiffChanged>( srcDiffs.Count );

            foreach (DiffChanged srcDiff in srcDiffs)
               result.UnmatchedSrcDiffs.Add( srcDiff );

            return result;
        }

        internal class MatchedDiffResult
        {
            internal List<MatchedDiff> MatchedDiffs;
            internal List<DiffChanged> UnmatchedSrcDiffs;
        }

        /// <summary>
        /// SrcDiffs stays null until the first source match is added.
        /// </summary>
        internal class MatchedDiff
        {
            internal MatchedDiff(DiffChanged dstDiff)
            {
                DstDiff = dstDiff;
            }

            internal void AddMatchedDiff(DiffChanged srcDiff)
            {
                if (SrcDiffs == null)
                    SrcDiffs = new List<DiffChanged>();

                SrcDiffs.Insert(0, srcDiff);
            }

            internal DiffChanged DstDiff;
            internal List<DiffChanged> SrcDiffs;
        }

        MergeTreeResult mResult;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("FindMerge");
    }
}
