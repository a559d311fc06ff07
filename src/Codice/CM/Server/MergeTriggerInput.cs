/*
 * Turns a merge result into a list of text lines, one line per merge outcome. FillMergeInput
 * checks the result status first. For a status that stops the merge, it adds a single token and
 * returns. Otherwise it walks each conflict and pending-operation collection of the merge tree
 * result in a fixed order. Every collection entry becomes a line built by the Get*DifferenceStr
 * formatters, which pick a status prefix (A, C, D, M or FS) and append the path plus changeset
 * numbers, xlink targets or octal permission modes. The caller owns the list, and lines are only
 * appended to it.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server
{
    /// <summary>
    /// Provides utilities for processing merge results and extracting relevant information.
    /// </summary>
    /// <remarks>The <see cref="MergeTriggerInput"/> class includes static methods for handling
    /// merge-related operations, such as categorizing conflicts and derived commands. 
    /// It helps in analyzing merge results and filling input data with detailed information about merge conflicts and relevant paths.</remarks>
    public static class MergeTriggerInput
    {
        /// <summary>
        /// A null result adds nothing. Each listed status adds one token and returns before
        /// conflicts are examined, and any other status falls through. A result with null or empty
        /// conflicts adds NO_MERGES_DETECTED instead of any conflict lines. The input list is used
        /// without a null check, so it must be non-null.
        /// </summary>
        public static void FillMergeInput(
            Codice.CM.Common.MergeResult result,
            List<string> input)
        {
            if (result == null)
                return;

            switch (result.ResultStatus)
            {
                case Codice.CM.Common.MergeResultStatus.NotConnected:
                    input.Add("CONTRIBUTORS_NOT_CONNECTED");
                    return;
                case Codice.CM.Common.MergeResultStatus.InvalidInterval:
                    input.Add("INVALID_CSET_INTERVAL");
                    return;
                case Codice.CM.Common.MergeResultStatus.AncestorNotFound:
                    input.Add("ANCESTOR_NOT_FOUND");
                    return;
                case Codice.CM.Common.MergeResultStatus.MergeNotNeededAlreadyConnected:
                    input.Add("CONTRIBUTORS_ALREADY_CONNECTED");
                    return;
                case Codice.CM.Common.MergeResultStatus.AlreadySubtracted:
                    input.Add("SOURCE_ALREADY_SUBTRACTED");
                    return;
            }

            if (result.ResultConflicts == null || result.ResultConflicts.IsEmpty())
            {
                input.Add("NO_MERGES_DETECTED");
                return;
            }

            AddMergeOperations(result.ResultConflicts, input);
        }

        /// <summary>
        /// Lines come out grouped by collection in exactly the order of these calls: directory
        /// conflicts, file conflicts, writable xlink conflicts, files changed on the source, then
        /// adds, deletes, moves and FS protection changes to apply. MoveDeleteConflicts and
        /// MoveSourceDeleteConflicts share the MOVE_DELETE label, as do the two DELETE_MOVE
        /// collections, so their lines cannot be told apart by label. Each collection is iterated
        /// without a null check.
        /// </summary>
        static void AddMergeOperations(
            MergeTreeResult merges,
            List<string> input)
        {
            AddDirectoryConflicts("DIVERGENT_MOVE", merges.DivergentMoveConflicts, input);
            AddDirectoryConflicts("CYCLE", merges.CyleMoveConflicts, input);
            AddDirectoryConflicts("EVIL_TWIN", merges.EvilTwins, input);
            AddDirectoryConflicts("MOVE_DELETE", merges.MoveDeleteConflicts, input);
            AddDirectoryConflicts("MOVE_DELETE", merges.MoveSourceDeleteConflicts, input);
            AddDirectoryConflicts("DELETE_MOVE", merges.DeleteMoveConflicts, input);
            AddDirectoryConflicts("DELETE_MOVE", merges.DeleteMoveSourceConflicts, input);
            AddDirectoryConflicts("MOVE_EVIL_TWIN", merges.MovedEvilTwins, input);
            AddDirectoryConflicts("ADD_MOVE", merges.AddMoveConflicts, input);
            AddDirectoryConflicts("MOVE_ADD", merges.MoveAddConflicts, input);
            AddDirectoryConflicts("LOADED_TWICE", merges.LoadedTwiceConflicts, input);
            AddDirectoryConflicts("CHANGE_DELETE", merges.ChangeDeleteConflicts, input);
            AddDirectoryConflicts("DELETE_CHANGE", merges.DeleteChangeConflicts, input);
            AddDirectoryConflicts("XLINK_CONFLICT", merges.ReadonlyXlinkConflicts, input);

            AddFileConflicts(merges.FileConflicts, input);
            AddXlinkWritableConflicts(merges.WritableXlinkConflicts, input);

            AddFileModifiedOnSource(merges.FilesModifiedOnSource, input);

            // FS protection changes are included too.
            AddOperationsToApply(merges.AddsToApply, input);
            AddOperationsToApply(merges.DeletesToApply, input);
            AddOperationsToApply(merges.MovesToApply, input);
            AddOperationsToApply(merges.FSProtectionsToApply, input);
        }

        /// <summary>
        /// Writes one line per conflict as label, source side and destination side, for example
        /// EVIL_TWIN [SRC] A "/src/a.c" cs:12 - [DST] A "/src/a.c" cs:15. The foreach casts each
        /// element to DirectoryConflict, so an element of another type throws InvalidCastException.
        /// </summary>
        static void AddDirectoryConflicts(
            string conflicType,
            MergeConflictArray conflicts,
            List<string> input)
        {
            foreach (DirectoryConflict conflict in conflicts)
            {
                input.Add(string.Format(
                    "{0} [SRC] {1} - [DST] {2}",
                    conflicType,
                    GetDifferenceStr(conflict.SrcDiff),
                    GetDifferenceStr(conflict.DstDiff)));
            }
        }

        /// <summary>
        /// A conflict with no destination difference gets the shorter source-only form instead of
        /// an empty DST part.
        /// </summary>
        static void AddXlinkWritableConflicts(
            MergeConflictArray conflicts,
            List<string> input)
        {
            foreach (DirectoryConflict conflict in conflicts)
            {
                if (conflict.DstDiff == null)
                {
                    input.Add(string.Format(
                    "XLINK_MERGE [SRC] {0}",
                    GetDifferenceStr(conflict.SrcDiff)));
                    continue;
                }

                input.Add(string.Format(
                    "XLINK_MERGE [SRC] {0} - [DST] {1}",
                    GetDifferenceStr(conflict.SrcDiff),
                    GetDifferenceStr(conflict.DstDiff)));
            }
        }

        /// <summary>
        /// Both sides use the content-only formatter, so each side is always written in the C form
        /// whatever its status, and permission changes on either side are not shown.
        /// </summary>
        static void AddFileConflicts(
            MergeConflictArray fileConflicts,
            List<string> input)
        {
            foreach (FileConflict fileConflict in fileConflicts)
            {
                input.Add(string.Format(
                    "FILE_CONFLICT [SRC] {0} - [DST] {1}",
                    GetOnlyContentChangedDifferenceStr(fileConflict.Src),
                    GetOnlyContentChangedDifferenceStr(fileConflict.Dst)));
            }
        }

        /// <summary>
        /// Only the source side is written and no label precedes it, so each line starts directly
        /// with the C form of that difference.
        /// </summary>
        static void AddFileModifiedOnSource(
            MergeConflictArray filesModifiedOnSource,
            List<string> input)
        {
            foreach (FileConflict fileModifiedOnSource in filesModifiedOnSource)
            {
                input.Add(GetOnlyContentChangedDifferenceStr(fileModifiedOnSource.Src));
            }
        }

        /// <summary>
        /// Generic so the same loop serves the adds, deletes, moves and FS protection lists, whose
        /// element types may differ but all derive from Difference.
        /// </summary>
        static void AddOperationsToApply<T>(
            List<T> opsToApply,
            List<string> input) where T : Difference
        {
            foreach (T op in opsToApply)
            {
                input.Add(GetDifferenceStr(op));
            }
        }

        /// <summary>
        /// Dispatches on status. Any other status yields an empty string, which callers still
        /// append as an empty line. The Moved case casts to DiffMoved, so a Moved difference of
        /// another type throws InvalidCastException.
        /// </summary>
        static string GetDifferenceStr(Difference diff)
        {
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return GetAddedDifferenceStr(diff);

                case Difference.DiffNodeStatus.Changed:
                    return GetChangedDifferenceStr(diff);

                case Difference.DiffNodeStatus.Deleted:
                    return GetDeletedDifferenceStr(diff);

                case Difference.DiffNodeStatus.Moved:
                    return GetMovedDifferenceStr((DiffMoved)diff);
            }

            return string.Empty;
        }

        /// <summary>
        /// An added xlink reports its target instead of a changeset number.
        /// </summary>
        static string GetAddedDifferenceStr(Difference diff)
        {
            DiffXlinkChanged xlink = diff as DiffXlinkChanged;

            if (xlink != null)
                return string.Format("A \"{0}\" {1}", diff.Path, GetXlinkStr(xlink.Xlink));

            return string.Format("A \"{0}\" cs:{1}", diff.Path, diff.RevInfo.Changeset);
        }

        /// <summary>
        /// Chooses among three forms, checked in this order. If only permissions changed, it writes
        /// an FS line with the new and base modes, even for an xlink. If permissions are unchanged
        /// or the item is an xlink, it writes the content-only C line. If both changed, it writes a
        /// C line with modes and changesets: modes 493 and 420 with changesets 20 and 18 give C
        /// "/a.sh" 755 cs:20 (base 644 cs:18).
        /// </summary>
        static string GetChangedDifferenceStr(Difference diff)
        {
            if (diff.OnlyChangedItemFsProtection)
            {
                return string.Format("FS \"{0}\" {1} (base {2})",
                    diff.Path,
                    GetFsProtectionStr(diff.ItemFSProtection),
                    GetFsProtectionStr(diff.BaseItemFSProtection));
            }

            if (!diff.IsItemFSProtectionChanged || diff is DiffXlinkChanged)
                return GetOnlyContentChangedDifferenceStr(diff);

            return string.Format("C \"{0}\" {1} cs:{2} (base {3} cs:{4})",
                diff.Path,
                GetFsProtectionStr(diff.ItemFSProtection),
                diff.RevInfo.Changeset,
                GetFsProtectionStr(diff.BaseItemFSProtection),
                diff.Base.Changeset);
        }

        /// <summary>
        /// Xlinks compare the current and base xlink targets; other items compare the current and
        /// base changesets.
        /// </summary>
        static string GetOnlyContentChangedDifferenceStr(Difference diff)
        {
            DiffXlinkChanged xlink = diff as DiffXlinkChanged;

            if (xlink != null)
                return string.Format("C \"{0}\" {1} (base {2})", diff.Path, GetXlinkStr(xlink.Xlink), GetXlinkStr(xlink.BaseXlink));

            return string.Format("C \"{0}\" cs:{1} (base cs:{2})", diff.Path, diff.RevInfo.Changeset, diff.Base.Changeset);
        }

        /// <summary>
        /// Same shape as the added form, with a D prefix.
        /// </summary>
        static string GetDeletedDifferenceStr(Difference diff)
        {
            DiffXlinkChanged xlink = diff as DiffXlinkChanged;

            if (xlink != null)
                return string.Format("D \"{0}\" {1}", diff.Path, GetXlinkStr(xlink.Xlink));

            return string.Format("D \"{0}\" cs:{1}", diff.Path, diff.RevInfo.Changeset);
        }

        /// <summary>
        /// Shows both paths, so a move line has two quoted paths where the other forms have one.
        /// </summary>
        static string GetMovedDifferenceStr(DiffMoved mv)
        {
            return string.Format("M \"{0}\" -> \"{1}\" cs:{2}",
                mv.SrcPath, mv.DstPath, mv.RevInfo.Changeset);
        }

        /// <summary>
        /// A writable xlink gets a w prefix. When a relative flag is set, the literal
        /// relativeRepository or relativeServer replaces the repository name or server, and RepSpec
        /// is not read for that part.
        /// </summary>
        static string GetXlinkStr(Codice.CM.Common.Tree.Xlink xlink)
        {
            return string.Format("{0}Xlink -> {1} {2}@{3}@{4}",
                xlink.Writable ? "w" : string.Empty,
                xlink.Root,
                xlink.ChangesetGuid,
                xlink.RelativeRepository ? "relativeRepository" : xlink.RepSpec.Name,
                xlink.RelativeServer ? "relativeServer" : xlink.RepSpec.Server);
        }

        /// <summary>
        /// A value of -1 means no mode and prints not_defined. Any other value is printed in base
        /// 8, for example 493 becomes 755.
        /// </summary>
        static string GetFsProtectionStr(int itemFsProtection)
        {
            if (itemFsProtection == -1)
                return "not_defined";

            // Show the item FS protection in octal (for example mode 511 is 777)
            return System.Convert.ToString(itemFsProtection, 8);
        }
    }
}
