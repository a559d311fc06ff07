/*
 * Collects the outcome of a tree merge into separate lists: operations to apply (adds, moves,
 * deletes, protection changes and their dependencies), several warning lists, and many kinds of
 * directory and file conflicts. The directory conflict kinds are gathered into one new list in a
 * fixed order. The pending, solved and unsolved lookups filter that list by each conflict's
 * IsResolved result. IsEmpty and HasConflicts summarize the lists, and Clone copies each list into
 * a new result.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.Codice.CM.Common.Merge
{
    /// <summary>
    /// For the result to serialize with the runtime serializers, every field's type must be
    /// serializable as well.
    /// </summary>
    [Serializable]
    public class MergeTreeResult : ICloneable
    {
        /*** Properties ***/

        public DifferenceArray SourceMoves
        {
            get { return mSourceMoves; }
        }

        public DifferenceArray DestinationMoves
        {
            get { return mDestinationMoves; }
        }

        public DifferenceArray AddsToApply
        {
            get { return mAddsToApply; }
        }

        public DifferenceArray MovesToApply
        {
            get { return mMovesToApply; }
        }

        public DifferenceArray DeletesToApply
        {
            get { return mDeletesToApply; }
        }

        public DifferenceArray FSProtectionsToApply
        {
            get { return mFSProtectionsToApply; }
        }

        public DifferenceArray AddDependencies
        {
            get { return mAddDependencies; }
        }

        public DifferenceArray MoveDependencies
        {
            get { return mMoveDependencies; }
        }

        public DifferenceArray DiscardedMovesWarnings
        {
            get { return mDiscardedMovesWarnings; }
        }

        public DifferenceArray DiscardedDeletesWarnings
        {
            get { return mDiscardedDeletesWarnings; }
        }

        public DifferenceArray DiscardedAddsWarnings
        {
            get { return mDiscardedAddsWarnings; }
        }

        public DifferenceArray DiscardedChangedsWarnings
        {
            get { return mDiscardedChangedsWarnings; }
        }

        public DifferenceArray DiscardedFSProtectionsWarnings
        {
            get { return mDiscardedFSProtectionsWarnings; }
        }

        public ArrayList DeleteDeleteWarnings
        {
            // Returns the stored ArrayList itself, not a copy, so items a caller adds here end up
            // in this result; the same holds for PathInConflicWarnings.
            get { return mDeleteDeleteWarnings; }
        }

        public ArrayList PathInConflicWarnings
        {
            get { return mPathInConflicWarnings; }
        }

        public MergeConflictArray FilesModifiedOnSource
        {
            get { return mFilesModifiedOnSource; }
        }

        public MergeConflictArray FileConflicts
        {
            get { return mFileConflicts; }
        }

        public MergeConflictArray ReadonlyXlinkConflicts
        {
            get { return mReadonlyXlinkConflicts; }
        }

        public MergeConflictArray WritableXlinkConflicts
        {
            get { return mWritableXlinkConflicts; }
        }

        public MergeConflictArray DivergentMoveConflicts
        {
            get { return mDivergentMoveConflicts; }
        }

        public MergeConflictArray CyleMoveConflicts
        {
            get { return mCyleMoveConflicts; }
        }

        public MergeConflictArray LoadedTwiceConflicts
        {
            get { return mLoadedTwiceConflicts; }
        }

        public MergeConflictArray EvilTwins
        {
            get { return mEvilTwins; }
        }

        public MergeConflictArray MovedEvilTwins
        {
            get { return mMovedEvilTwins; }
        }

        public MergeConflictArray AddMoveConflicts
        {
            get { return mAddMoveConflicts; }
        }

        public MergeConflictArray MoveAddConflicts
        {
            get { return mMoveAddConflicts; }
        }

        public MergeConflictArray ChangeDeleteConflicts
        {
            get { return mChangeDeleteConflicts; }
        }

        public MergeConflictArray MoveDeleteConflicts
        {
            get { return mMoveDeleteConflicts; }
        }

        public MergeConflictArray DeleteChangeConflicts
        {
            get { return mDeleteChangeConflicts; }
        }

        public MergeConflictArray DeleteMoveConflicts
        {
            get { return mDeleteMoveConflicts; }
        }

        public MergeConflictArray MoveSourceDeleteConflicts
        {
            get { return mMoveSourceDeleteConflicts; }
        }

        public MergeConflictArray DeleteMoveSourceConflicts
        {
            get { return mDeleteMoveSourceConflicts; }
        }

        /*** User methods ***/

        public void InitializeForAgregation()
        {
            // Calls the same preparation on the apply, dependency, warning and conflict lists.
            // SourceMoves, DestinationMoves, DeleteDeleteWarnings and PathInConflicWarnings are
            // not touched.
            mAddsToApply.InitializeForAgregation();
            mMovesToApply.InitializeForAgregation();
            mDeletesToApply.InitializeForAgregation();
            mFSProtectionsToApply.InitializeForAgregation();
            mAddDependencies.InitializeForAgregation();
            mMoveDependencies.InitializeForAgregation();

            mDiscardedAddsWarnings.InitializeForAgregation();
            mDiscardedDeletesWarnings.InitializeForAgregation();
            mDiscardedChangedsWarnings.InitializeForAgregation();
            mDiscardedMovesWarnings.InitializeForAgregation();
            mDiscardedFSProtectionsWarnings.InitializeForAgregation();

            mFileConflicts.InitializeForAgregation();
            mReadonlyXlinkConflicts.InitializeForAgregation();
            mWritableXlinkConflicts.InitializeForAgregation();
            mFilesModifiedOnSource.InitializeForAgregation();
            mDivergentMoveConflicts.InitializeForAgregation();
            mCyleMoveConflicts.InitializeForAgregation();
            mLoadedTwiceConflicts.InitializeForAgregation();
            mEvilTwins.InitializeForAgregation();
            mAddMoveConflicts.InitializeForAgregation();
            mMoveAddConflicts.InitializeForAgregation();
            mChangeDeleteConflicts.InitializeForAgregation();
            mMoveDeleteConflicts.InitializeForAgregation();
            mDeleteChangeConflicts.InitializeForAgregation();
            mDeleteMoveConflicts.InitializeForAgregation();
            mMovedEvilTwins.InitializeForAgregation();
            mMoveSourceDeleteConflicts.InitializeForAgregation();
            mDeleteMoveSourceConflicts.InitializeForAgregation();
        }

        public DirectoryConflict GetPendingDirectoryConflict()
        {
            // Returns the first unresolved conflict in the order GetAllDirectoryConflicts builds,
            // so divergent move conflicts are checked before cycle moves and the Xlink conflicts
            // come last. Returns null when there are no conflicts or every one is resolved.
            return FindFirstPendingDirectoryConflict(GetAllDirectoryConflicts());
        }

        public ArrayList GetSolvedDirectoryConflicts()
        {
            // Both lookups rebuild the full list on each call and return a new list, so changing
            // the returned list does not alter the stored conflicts.
            return FindConflictsByStatus(true, GetAllDirectoryConflicts());
        }

        public ArrayList GetUnsolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(false, GetAllDirectoryConflicts());
        }

        public ArrayList GetAllDirectoryConflicts()
        {
            // Starts from the freshly built list below, then appends the read-only and the
            // writable Xlink conflicts at its end.
            ArrayList conflicts = GetAllDirectoryConflictsWithoutXlinkConflicts();

            conflicts.AddRange(ReadonlyXlinkConflicts);
            conflicts.AddRange(WritableXlinkConflicts);
            return conflicts;
        }

        public ArrayList GetAllDirectoryConflictsWithoutXlinkConflicts()
        {
            // A new list is filled on each call in a fixed order, and reordering these lines
            // changes which conflict GetPendingDirectoryConflict returns first. File conflicts and
            // files modified on source are not part of it.
            ArrayList conflicts = new ArrayList();

            conflicts.AddRange(DivergentMoveConflicts);
            conflicts.AddRange(CyleMoveConflicts);
            conflicts.AddRange(EvilTwins);
            conflicts.AddRange(MoveDeleteConflicts);
            conflicts.AddRange(DeleteMoveConflicts);
            conflicts.AddRange(MovedEvilTwins);
            conflicts.AddRange(AddMoveConflicts);
            conflicts.AddRange(MoveAddConflicts);
            conflicts.AddRange(LoadedTwiceConflicts);
            conflicts.AddRange(MoveSourceDeleteConflicts);
            conflicts.AddRange(DeleteMoveSourceConflicts);
            conflicts.AddRange(ChangeDeleteConflicts);
            conflicts.AddRange(DeleteChangeConflicts);
            return conflicts;
        }

        public bool IsEmpty()
        {
            // Counts the directory conflicts, the three apply lists, file conflicts, files
            // modified on source and protections to apply. Warnings, dependencies and the source
            // and destination moves are not checked, so a result holding only warnings counts as
            // empty.
            return GetAllDirectoryConflicts().Count == 0 &&
                   mAddsToApply.Count == 0 &&
                   mDeletesToApply.Count == 0 &&
                   mMovesToApply.Count == 0 &&
                   mFileConflicts.Count == 0 &&
                   mFilesModifiedOnSource.Count == 0 &&
                   mFSProtectionsToApply.Count == 0;
        }

        public void SetFileConflicts(MergeConflictArray conflicts)
        {
            // Replaces the stored list reference, so a list a caller got earlier from
            // FileConflicts is no longer the one this result holds.
            mFileConflicts = conflicts;
        }

        /*** Non User Methods ***/

        DirectoryConflict FindFirstPendingDirectoryConflict(IList directoryConflicts)
        {
            // The foreach casts each element to DirectoryConflict, so every item in these lists
            // must be one; any other type throws InvalidCastException.
            foreach (DirectoryConflict conflict in directoryConflicts)
            {
                if (!conflict.IsResolved())
                    return conflict;
            }
            return null;
        }

        ArrayList FindConflictsByStatus(bool bResolved, IList conflicts)
        {
            ArrayList returnConflicts = new ArrayList();
            foreach (DirectoryConflict diffOp in conflicts)
            {
                // Keeps a conflict only when its resolved state equals bResolved: true gathers the
                // solved ones and false the unsolved ones.
                if (diffOp.IsResolved() != bResolved)
                    continue;
                returnConflicts.Add(diffOp);
            }
            return returnConflicts;
        }

        public bool HasConflicts()
        {
            // Unlike IsEmpty, this ignores files modified on source, so a result holding only such
            // entries is not empty yet has no conflicts.
            return GetAllDirectoryConflicts().Count > 0 ||
                   mFileConflicts.Count > 0 ||
                   mReadonlyXlinkConflicts.Count > 0 ||
                   mWritableXlinkConflicts.Count > 0;
        }

        public object Clone()
        {
            // The new instance first gets its own empty lists from the field initializers, and the
            // assignments below replace them with clones of this result's lists.
            MergeTreeResult cloned = new MergeTreeResult();

            // Each DifferenceArray and MergeConflictArray copy comes from that type's own Clone,
            // so how deep the copy goes depends on that method.
            cloned.mFileConflicts = mFileConflicts.Clone();
            cloned.mFilesModifiedOnSource = mFilesModifiedOnSource.Clone();
            cloned.mDiscardedMovesWarnings = mDiscardedMovesWarnings.Clone();
            cloned.mDiscardedDeletesWarnings = mDiscardedDeletesWarnings.Clone();
            cloned.mDiscardedAddsWarnings = mDiscardedAddsWarnings.Clone();
            cloned.mDiscardedChangedsWarnings = mDiscardedChangedsWarnings.Clone();
            cloned.mDivergentMoveConflicts = mDivergentMoveConflicts.Clone();
            cloned.mCyleMoveConflicts = mCyleMoveConflicts.Clone();
            cloned.mLoadedTwiceConflicts = mLoadedTwiceConflicts.Clone();
            cloned.mEvilTwins = mEvilTwins.Clone();
            cloned.mAddsToApply = mAddsToApply.Clone();
            cloned.mMovesToApply = mMovesToApply.Clone();
            cloned.mDeletesToApply = mDeletesToApply.Clone();
            cloned.mAddMoveConflicts = mAddMoveConflicts.Clone();
            cloned.mMoveAddConflicts = mMoveAddConflicts.Clone();
            cloned.mChangeDeleteConflicts = mChangeDeleteConflicts.Clone();
            // ArrayList.Clone makes a shallow copy, so the new list holds the same warning objects
            // as this one.
            cloned.mDeleteDeleteWarnings = mDeleteDeleteWarnings.Clone() as ArrayList;
            cloned.mMoveDeleteConflicts = mMoveDeleteConflicts.Clone();
            cloned.mDeleteChangeConflicts = mDeleteChangeConflicts.Clone();
            cloned.mDeleteMoveConflicts = mDeleteMoveConflicts.Clone();
            cloned.mMoveSourceDeleteConflicts = mMoveSourceDeleteConflicts.Clone();
            cloned.mDeleteMoveSourceConflicts = mDeleteMoveSourceConflicts.Clone();
            cloned.mMovedEvilTwins = mMovedEvilTwins.Clone();
            cloned.mDestinationMoves = mDestinationMoves.Clone();
            cloned.mSourceMoves = mSourceMoves.Clone();
            cloned.mReadonlyXlinkConflicts = mReadonlyXlinkConflicts.Clone();
            cloned.mWritableXlinkConflicts = mWritableXlinkConflicts.Clone();
            cloned.mFSProtectionsToApply = mFSProtectionsToApply.Clone();
            cloned.mDiscardedFSProtectionsWarnings = mDiscardedFSProtectionsWarnings.Clone();
            cloned.mPathInConflicWarnings = mPathInConflicWarnings.Clone() as ArrayList;
            cloned.mAddDependencies = mAddDependencies.Clone();
            cloned.mMoveDependencies = mMoveDependencies.Clone();

            return cloned;
        }

        /*** Variables ***/

        MergeConflictArray mFileConflicts = new MergeConflictArray();
        /// <summary>
        /// Xlink conflicts are kept apart from the other directory conflict lists, but
        /// GetAllDirectoryConflicts still joins them in.
        /// </summary>
        MergeConflictArray mReadonlyXlinkConflicts = new MergeConflictArray();
        MergeConflictArray mWritableXlinkConflicts = new MergeConflictArray();
        /// <summary>
        /// IsEmpty counts these entries, but HasConflicts and the directory conflict lists do not.
        /// </summary>
        MergeConflictArray mFilesModifiedOnSource = new MergeConflictArray();

        /// <summary>
        /// Warning lists are returned and cloned, but neither IsEmpty nor HasConflicts counts any
        /// of them.
        /// </summary>
        DifferenceArray mDiscardedMovesWarnings = new DifferenceArray();
        DifferenceArray mDiscardedDeletesWarnings = new DifferenceArray();
        DifferenceArray mDiscardedAddsWarnings = new DifferenceArray();
        DifferenceArray mDiscardedChangedsWarnings = new DifferenceArray();

        MergeConflictArray mDivergentMoveConflicts = new MergeConflictArray();
        MergeConflictArray mCyleMoveConflicts = new MergeConflictArray();
        MergeConflictArray mLoadedTwiceConflicts = new MergeConflictArray();
        MergeConflictArray mEvilTwins = new MergeConflictArray();
        /// <summary>
        /// These are the three apply lists, and IsEmpty checks each of them.
        /// </summary>
        DifferenceArray mAddsToApply = new DifferenceArray();
        DifferenceArray mMovesToApply = new DifferenceArray();
        DifferenceArray mDeletesToApply = new DifferenceArray();
        MergeConflictArray mAddMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMoveAddConflicts = new MergeConflictArray();

        MergeConflictArray mChangeDeleteConflicts = new MergeConflictArray();
        /// <summary>
        /// A plain ArrayList rather than a DifferenceArray, so InitializeForAgregation skips it and
        /// Clone copies it with ArrayList.Clone.
        /// </summary>
        ArrayList mDeleteDeleteWarnings = new ArrayList();
        MergeConflictArray mMoveDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteChangeConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMovedEvilTwins = new MergeConflictArray();

        /// <summary>
        /// These are only exposed and cloned; IsEmpty, HasConflicts and InitializeForAgregation do
        /// not read them.
        /// </summary>
        DifferenceArray mDestinationMoves = new DifferenceArray();
        DifferenceArray mSourceMoves = new DifferenceArray();

        MergeConflictArray mMoveSourceDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveSourceConflicts = new MergeConflictArray();

        /// <summary>
        /// Protections to apply count toward IsEmpty, while their discarded warnings do not.
        /// </summary>
        DifferenceArray mFSProtectionsToApply = new DifferenceArray();
        DifferenceArray mDiscardedFSProtectionsWarnings = new DifferenceArray();

        /// <summary>
        /// Like DeleteDeleteWarnings, this is a plain ArrayList that Clone copies shallowly.
        /// </summary>
        ArrayList mPathInConflicWarnings = new ArrayList();

        /// <summary>
        /// InitializeForAgregation prepares the dependency lists and Clone copies them, but IsEmpty
        /// ignores them.
        /// </summary>
        DifferenceArray mAddDependencies = new DifferenceArray();
        DifferenceArray mMoveDependencies = new DifferenceArray();
    }
}
