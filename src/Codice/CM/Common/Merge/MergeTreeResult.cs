/*
 * Holds the outcome of a merge calculation as separate collections: operations to apply (adds,
 * moves, deletes, file-system protection changes), dependency lists, warnings for discarded items
 * and one conflict array per conflict kind. Every collection starts empty; SetConflicts and
 * SetFileConflicts swap in conflict arrays built elsewhere, while the list getters hand out the
 * live lists so callers fill them in place. Queries gather directory conflicts into a fresh
 * ArrayList whose order decides which pending conflict is found first, and Count, HasConflicts and
 * IsEmpty add up the arrays. Clone gives the copy its own List and ArrayList instances and clones
 * each conflict array.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Merge
{
    public class MergeTreeResult : ICloneable
    {
        /// <summary>
        /// Getters return the fields themselves, so adding to or clearing a returned list changes
        /// this result. List fields are never reassigned, so a reference taken once stays current.
        /// </summary>
        public List<DiffMoved> DestinationMoves { get { return mDestinationMoves; } }
        public List<DiffMoved> SourceMoves { get { return mSourceMoves; } }
        public List<DiffChanged> AddsToApply { get { return mAddsToApply; } }
        public List<DiffMoved> MovesToApply { get { return mMovesToApply; } }
        public List<DiffChanged> DeletesToApply { get { return mDeletesToApply; } }
        public List<DiffChanged> FSProtectionsToApply { get { return mFSProtectionsToApply; } }
        public List<DiffChanged> AddDependencies { get { return mAddDependencies; } }
        public List<DiffMoved> MoveDependencies { get { return mMoveDependencies; } }
        public List<DiffMoved> DiscardedMovesWarnings { get { return mDiscardedMovesWarnings; } }
        public List<DiffChanged> DiscardedDeletesWarnings { get { return mDiscardedDeletesWarnings; } }
        public List<DiffChanged> DiscardedAddsWarnings { get { return mDiscardedAddsWarnings; } }
        public List<DiffChanged> DiscardedChangedsWarnings { get { return mDiscardedChangedsWarnings; } }
        public List<DiffChanged> DiscardedFSProtectionsWarnings { get { return mDiscardedFSProtectionsWarnings; } }
        /// <summary>
        /// These two ArrayLists are untyped; this class never reads their elements, and they count
        /// toward neither IsEmpty nor Count.
        /// </summary>
        public ArrayList DeleteDeleteWarnings { get { return mDeleteDeleteWarnings; } }
        public ArrayList PathInConflicWarnings { get { return mPathInConflicWarnings; } }

        /// <summary>
        /// After SetConflicts or SetFileConflicts, a conflict array fetched earlier is no longer
        /// the one this result holds.
        /// </summary>
        public MergeConflictArray FilesModifiedOnSource { get { return mFilesModifiedOnSource; } }
        public MergeConflictArray FileConflicts { get { return mFileConflicts; } }
        public MergeConflictArray ReadonlyXlinkConflicts { get { return mReadonlyXlinkConflicts; } }
        public MergeConflictArray WritableXlinkConflicts { get { return mWritableXlinkConflicts; } }

        public MergeConflictArray DivergentMoveConflicts { get { return mDivergentMoveConflicts; } }
        public MergeConflictArray CyleMoveConflicts { get { return mCyleMoveConflicts; } }
        public MergeConflictArray LoadedTwiceConflicts { get {return mLoadedTwiceConflicts;}}
        public MergeConflictArray EvilTwins { get { return mEvilTwins; } }
        public MergeConflictArray MovedEvilTwins { get { return mMovedEvilTwins; } }
        public MergeConflictArray AddMoveConflicts { get { return mAddMoveConflicts; } }
        public MergeConflictArray MoveAddConflicts { get { return mMoveAddConflicts; } }
        public MergeConflictArray ChangeDeleteConflicts { get { return mChangeDeleteConflicts; } }
        public MergeConflictArray MoveDeleteConflicts { get { return mMoveDeleteConflicts; } }
        public MergeConflictArray DeleteChangeConflicts { get { return mDeleteChangeConflicts; } }
        public MergeConflictArray DeleteMoveConflicts { get { return mDeleteMoveConflicts; } }
        public MergeConflictArray MoveSourceDeleteConflicts { get { return mMoveSourceDeleteConflicts; } }
        public MergeConflictArray DeleteMoveSourceConflicts { get { return mDeleteMoveSourceConflicts; } }

        /// <summary>
        /// Replaces all seventeen conflict arrays, storing the given instances by reference. None
        /// may be null, because IsEmpty, Count and the directory queries read every array. The
        /// parameter order differs from the field order, for example filesModifiedOnSource comes
        /// fourth.
        /// </summary>
        public void SetConflicts(
            MergeConflictArray fileConflicts,
            MergeConflictArray readonlyXlinkConflicts,
            MergeConflictArray writableXlinkConflicts,
                MergeConflictArray filesModifiedOnSource,
                MergeConflictArray divergentMoveConflicts,
                MergeConflictArray cyleMoveConflicts,
                MergeConflictArray loadedTwiceConflicts,
                MergeConflictArray evilTwins,
                MergeConflictArray addMoveConflicts,
                MergeConflictArray moveAddConflicts,
                MergeConflictArray changeDeleteConflicts,
                MergeConflictArray moveDeleteConflicts,
                MergeConflictArray deleteChangeConflicts,
                MergeConflictArray deleteMoveConflicts,
                MergeConflictArray movedEvilTwins,
                MergeConflictArray moveSourceDeleteConflicts,
                MergeConflictArray deleteMoveSourceConflicts)
        {
            mFileConflicts = fileConflicts;
            mReadonlyXlinkConflicts = readonlyXlinkConflicts;
            mWritableXlinkConflicts = writableXlinkConflicts;
            mFilesModifiedOnSource = filesModifiedOnSource;
            mDivergentMoveConflicts = divergentMoveConflicts;
            mCyleMoveConflicts = cyleMoveConflicts;
            mLoadedTwiceConflicts = loadedTwiceConflicts;
            mEvilTwins = evilTwins;
            mAddMoveConflicts = addMoveConflicts;
            mMoveAddConflicts = moveAddConflicts;
            mChangeDeleteConflicts = changeDeleteConflicts;
            mMoveDeleteConflicts = moveDeleteConflicts;
            mDeleteChangeConflicts = deleteChangeConflicts;
            mDeleteMoveConflicts = deleteMoveConflicts;
            mMovedEvilTwins = movedEvilTwins;
            mMoveSourceDeleteConflicts = moveSourceDeleteConflicts;
            mDeleteMoveSourceConflicts = deleteMoveSourceConflicts;
        }

        /// <summary>
        /// Returns the first unresolved conflict in GetAllDirectoryConflicts order, or null when
        /// the list is empty or fully resolved.
        /// </summary>
        public DirectoryConflict GetPendingDirectoryConflict()
        {
            return FindFirstPendingDirectoryConflict (GetAllDirectoryConflicts());
        }

        public List<MergeConflict> GetSolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(true, GetAllDirectoryConflicts());
        }

        public List<MergeConflict> GetUnsolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(false, GetAllDirectoryConflicts());
        }

        /// <summary>
        /// Xlink conflicts are appended after every other kind, so GetPendingDirectoryConflict
        /// reaches them last.
        /// </summary>
        public ArrayList GetAllDirectoryConflicts()
        {
            ArrayList conflicts = GetAllDirectoryConflictsWithoutXlinkConflicts();

            conflicts.AddRange(ReadonlyXlinkConflicts);
            conflicts.AddRange(WritableXlinkConflicts);

            return conflicts;
        }

        /// <summary>
        /// Gathers thirteen kinds; file conflicts and files modified on source are never included.
        /// A new ArrayList is built each call, so changing it leaves this result untouched.
        /// Example: one evil twin and two move/delete conflicts give three entries, the evil twin
        /// first because the divergent and cycle arrays are empty.
        /// </summary>
        public ArrayList GetAllDirectoryConflictsWithoutXlinkConflicts()
        {
            ArrayList result = new ArrayList();

            result.AddRange(DivergentMoveConflicts);
            result.AddRange(CyleMoveConflicts);
            result.AddRange(EvilTwins);
            result.AddRange(MoveDeleteConflicts);
            result.AddRange(DeleteMoveConflicts);
            result.AddRange(MovedEvilTwins);
            result.AddRange(AddMoveConflicts);
            result.AddRange(MoveAddConflicts);
            result.AddRange(LoadedTwiceConflicts);
            result.AddRange(MoveSourceDeleteConflicts);
            result.AddRange(DeleteMoveSourceConflicts);
            result.AddRange(ChangeDeleteConflicts);
            result.AddRange(DeleteChangeConflicts);

            return result;
        }

        /// <summary>
        /// Warnings, dependency lists, DestinationMoves and SourceMoves are not checked, so a
        /// result holding only those reports empty.
        /// </summary>
        public bool IsEmpty()
        {
            return mAddsToApply.Count == 0
                && mDeletesToApply.Count == 0
                && mMovesToApply.Count == 0
                && mFileConflicts.Count == 0
                && mFilesModifiedOnSource.Count == 0
                && mFSProtectionsToApply.Count == 0
                && GetAllDirectoryConflicts().Count == 0;
        }

        public void SetFileConflicts(MergeConflictArray conflicts)
        {
            mFileConflicts = conflicts;
        }

        /// <summary>
        /// The foreach casts each element to DirectoryConflict, so any other element type throws
        /// InvalidCastException.
        /// </summary>
        DirectoryConflict FindFirstPendingDirectoryConflict(IList directoryConflicts)
        {
            foreach(DirectoryConflict conflict in directoryConflicts)
            {
                if(!conflict.IsResolved())
                    return conflict;
            }

            return null;
        }

        /// <summary>
        /// bResolved chooses the side kept: true returns resolved conflicts, false unresolved ones,
        /// in input order, whatever the local's name says.
        /// </summary>
        List<MergeConflict> FindConflictsByStatus(bool bResolved, IList conflicts)
        {
            List<MergeConflict> resolved = new List<MergeConflict>();

            foreach(DirectoryConflict conflict in conflicts)
            {
                if (conflict.IsResolved() == bResolved)
                    resolved.Add(conflict);
            }

            return resolved;
        }

        /// <summary>
        /// FilesModifiedOnSource is not counted, so a result with only those entries has no
        /// conflicts yet IsEmpty is false.
        /// </summary>
        public bool HasConflicts()
        {
            return Count() > 0;
        }

        /// <summary>
        /// Same total as GetAllDirectoryConflicts().Count plus file conflicts, without copying the
        /// xlink arrays. Example: two evil twins, one file conflict and one writable xlink conflict
        /// give 4.
        /// </summary>
        public int Count()
        {
            return 
                GetAllDirectoryConflictsWithoutXlinkConflicts().Count
                + mFileConflicts.Count
                + mReadonlyXlinkConflicts.Count
                + mWritableXlinkConflicts.Count;
        }

        /// <summary>
        /// The List&lt;T&gt; copy constructor and ArrayList.Clone are shallow, so the copy owns its
        /// lists but shares their elements. A field added to this class must also be copied here,
        /// or the clone keeps its empty initializer.
        /// </summary>
        public object Clone()
        {
            MergeTreeResult result = new MergeTreeResult();

            result.mFileConflicts = mFileConflicts.Clone();
            result.mFilesModifiedOnSource = mFilesModifiedOnSource.Clone();
            result.mDiscardedMovesWarnings = new List<DiffMoved>(mDiscardedMovesWarnings);
            result.mDiscardedDeletesWarnings = new List<DiffChanged>(mDiscardedDeletesWarnings);
            result.mDiscardedAddsWarnings = new List<DiffChanged>(mDiscardedAddsWarnings);
            result.mDiscardedChangedsWarnings = new List<DiffChanged>(mDiscardedChangedsWarnings);

            result.mDivergentMoveConflicts = mDivergentMoveConflicts.Clone();
            result.mCyleMoveConflicts = mCyleMoveConflicts.Clone();
            result.mLoadedTwiceConflicts = mLoadedTwiceConflicts.Clone();
            result.mEvilTwins = mEvilTwins.Clone();
            result.mAddsToApply = new List<DiffChanged>(mAddsToApply);
            result.mMovesToApply = new List<DiffMoved>(mMovesToApply);
            result.mDeletesToApply = new List<DiffChanged>(mDeletesToApply);
            result.mAddMoveConflicts = mAddMoveConflicts.Clone();
            result.mMoveAddConflicts = mMoveAddConflicts.Clone();
            result.mChangeDeleteConflicts = mChangeDeleteConflicts.Clone();
            result.mDeleteDeleteWarnings = mDeleteDeleteWarnings.Clone() as ArrayList;
            result.mMoveDeleteConflicts = mMoveDeleteConflicts.Clone();
            result.mDeleteChangeConflicts = mDeleteChangeConflicts.Clone();
            result.mDeleteMoveConflicts = mDeleteMoveConflicts.Clone();
            result.mMoveSourceDeleteConflicts = mMoveSourceDeleteConflicts.Clone();
            result.mDeleteMoveSourceConflicts = mDeleteMoveSourceConflicts.Clone();
            result.mMovedEvilTwins = mMovedEvilTwins.Clone();

            result.mDestinationMoves = new List<DiffMoved>(mDestinationMoves);
            result.mSourceMoves = new List<DiffMoved>(mSourceMoves);
            result.mReadonlyXlinkConflicts = mReadonlyXlinkConflicts.Clone();
            result.mWritableXlinkConflicts = mWritableXlinkConflicts.Clone();
            result.mFSProtectionsToApply = new List<DiffChanged>(mFSProtectionsToApply);
            result.mDiscardedFSProtectionsWarnings = new List<DiffChanged>(mDiscardedFSProtectionsWarnings);
            result.mPathInConflicWarnings = mPathInConflicWarnings.Clone()
                as ArrayList;

            result.mAddDependencies = new List<DiffChanged>(mAddDependencies);
            result.mMoveDependencies = new List<DiffMoved>(mMoveDependencies);

            return result;
        }

        /// <summary>
        /// List fields are never null; a conflict array becomes null only if a null is passed to
        /// SetConflicts or SetFileConflicts.
        /// </summary>
        MergeConflictArray mFileConflicts = new MergeConflictArray();

        MergeConflictArray mReadonlyXlinkConflicts = new MergeConflictArray();
        MergeConflictArray mWritableXlinkConflicts = new MergeConflictArray();

        MergeConflictArray mFilesModifiedOnSource = new MergeConflictArray();

        List<DiffMoved> mDiscardedMovesWarnings = new List<DiffMoved>();
        List<DiffChanged> mDiscardedDeletesWarnings = new List<DiffChanged>();
        List<DiffChanged> mDiscardedAddsWarnings = new List<DiffChanged>();
        List<DiffChanged> mDiscardedChangedsWarnings = new List<DiffChanged>();
        MergeConflictArray mDivergentMoveConflicts = new MergeConflictArray();
        MergeConflictArray mCyleMoveConflicts = new MergeConflictArray();
        MergeConflictArray mLoadedTwiceConflicts = new MergeConflictArray();
        MergeConflictArray mEvilTwins = new MergeConflictArray();
        List<DiffChanged> mAddsToApply = new List<DiffChanged>();
        List<DiffMoved> mMovesToApply = new List<DiffMoved>();
        List<DiffChanged> mDeletesToApply = new List<DiffChanged>();
        MergeConflictArray mAddMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMoveAddConflicts = new MergeConflictArray();
        MergeConflictArray mChangeDeleteConflicts = new MergeConflictArray();
        ArrayList mDeleteDeleteWarnings = new ArrayList();
        MergeConflictArray mMoveDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteChangeConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMovedEvilTwins = new MergeConflictArray();
        MergeConflictArray mMoveSourceDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveSourceConflicts = new MergeConflictArray();

        List<DiffChanged> mFSProtectionsToApply = new List<DiffChanged>();
        List<DiffChanged> mDiscardedFSProtectionsWarnings = new List<DiffChanged>();

        ArrayList mPathInConflicWarnings = new ArrayList();

        /// <summary>
        /// The dependency lists are filled through their getters; this class only copies them in
        /// Clone.
        /// </summary>
        List<DiffChanged> mAddDependencies = new List<DiffChanged>();
        List<DiffMoved> mMoveDependencies = new List<DiffMoved>();

        /// <summary>
        /// These move lists affect neither IsEmpty, Count nor the conflict queries.
        /// </summary>
        List<DiffMoved> mDestinationMoves = new List<DiffMoved>();
        List<DiffMoved> mSourceMoves = new List<DiffMoved>();
    }
}
