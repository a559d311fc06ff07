/*
 * Extends WritableXlinkConflict with client merge state: a source, a result, a subset result and
 * the solved conflicts. Resolve stores a merge result and decides from its status whether the
 * conflict counts as resolved. ConvertClientToCommon carries the resolution and any result diff
 * back into a plain WritableXlinkConflict. ConvertCommonToClient copies only Src, Dst and the
 * resolved flag into a new client conflict.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.Commands.Merge
{
    [System.Serializable]
    public class ClientWritableXlinkConflict : WritableXlinkConflict, IExplodedXlinkConflict
    {
        MergeSource mMergeSource;
        MergeResult mMergeResult;
        MergeResult mMergeSubSetResult;
        MergeConflictArray mSolvedConflicts = new MergeConflictArray();

        public ClientWritableXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst) :
            base(src, dst)
        {
        }

        public static WritableXlinkConflict ConvertClientToCommon(
            ClientWritableXlinkConflict conflict)
        {
            // An unresolved conflict maps to a fresh conflict with the same Src and Dst and no
            // other state.
            if (!conflict.IsResolved())
            {
                return new WritableXlinkConflict(
                    conflict.Src, conflict.Dst);
            }

            DiffXlinkChanged resultDiff = conflict.ResultDiff;

            // With no result diff, Src fills the first argument and the copy is only marked
            // resolved. Otherwise the result diff is passed both as the first argument and through
            // SetResult.
            WritableXlinkConflict commonConflict = new WritableXlinkConflict(
                !(resultDiff == null) ? resultDiff : conflict.Src, conflict.Dst);

            if (resultDiff == null)
            {
                commonConflict.MarkAsResolved();
                return commonConflict;
            }

            commonConflict.SetResult(resultDiff);
            return commonConflict;
        }

        public static ClientWritableXlinkConflict ConvertCommonToClient(
            WritableXlinkConflict conflict)
        {
            ClientWritableXlinkConflict result = new ClientWritableXlinkConflict(
                conflict.Src, conflict.Dst);

            if (conflict.IsResolved())
                result.MarkAsResolved();

            return result;
        }

        #region IExplodedXlinkConflict Members
        /// <summary>
        /// Each call clears the solved conflicts and the subset result first, so nothing from an
        /// earlier resolve remains. A null result, or a status of InvalidInterval, AncestorNotFound
        /// or NotConnected, leaves the conflict unresolved; any other status resolves it.
        /// </summary>
        public bool Resolve(MergeSource xlinkMergeSource,
                            MergeResult xlinMergeResult)
        {
            mMergeSource = xlinkMergeSource;
            mMergeResult = xlinMergeResult;

            mSolvedConflicts.Clear();
            mMergeSubSetResult = null;

            bIsResolved = mMergeResult != null &&
                           mMergeResult.ResultStatus != MergeResultStatus.InvalidInterval &&
                           mMergeResult.ResultStatus != MergeResultStatus.AncestorNotFound &&
                           mMergeResult.ResultStatus != MergeResultStatus.NotConnected;
            return bIsResolved;
        }

        public MergeSource XlinkMergeSource
        {
            get
            {
                return mMergeSource;
            }
            set
            {
                mMergeSource = value;
            }
        }

        public MergeResult XlinkMergeResult
        {
            get
            {
                return mMergeResult;
            }
            set
            {
                mMergeResult = value;
            }
        }

        public MergeResult XlinkMergeSubSetResult
        {
            get
            {
                return mMergeSubSetResult;
            }
            set
            {
                mMergeSubSetResult = value;
            }
        }

        public MergeConflictArray ResolvedConflicts
        {
            get
            {
                return mSolvedConflicts;
            }
            set
            {
                mSolvedConflicts = value;
            }
        }

        /// <summary>
        /// Casts the base's mOpToApply; the explicit cast throws if that object is of another type.
        /// </summary>
        public DiffXlinkChanged ResultDiff
        {
            get { return (DiffXlinkChanged)mOpToApply; }
        }
        #endregion
    }
}
