/*
 * Builds the MergeSource for merging a writable xlink's own repository, based on the container
 * merge and the conflict. The source, destination and ancestor changesets come from
 * xlinkCsetResolver or from the base of the source diff, and a subtractive merge swaps which of
 * these is used for source and ancestor. An ancestor is computed only when none was supplied (-1)
 * and the options are interval or manual.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge
{
    public class ResolveWritableXlinkMergeSource
    {
        public interface IResolveXlinkChangeset
        {
            long Resolve(RepositoryInfo repInfo, Xlink xlink);
        }

        internal static MergeSource GetMergeSource(
            MergeSource containerMergeSource,
            WritableXlinkConflict conflict,
            RepositoryInfo xlinkRepInfo,
            long dstBranchId,
            long manualAncestorCsetId,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            MergeSource result = new MergeSource();
            result.ancestorCsetId = manualAncestorCsetId;
            result.mergeOptions = containerMergeSource.mergeOptions;
            result.repInfo = xlinkRepInfo;
            result.dstBrId = dstBranchId;
            result.srcCsetId = GetSourceChangesetId(
                containerMergeSource, result.repInfo, conflict.Src, xlinkCsetResolver);
            result.dstCsetId = GetDestinationChangesetId(
                result.repInfo, conflict, xlinkCsetResolver);

            // Any value other than -1 is a caller-chosen ancestor and is used without further
            // checks.
            if (result.ancestorCsetId != -1)
            {
                return result;
            }

            // A subtractive merge whose source has no base xlink gets the Manual flag here, so the
            // check below always computes an ancestor for it.
            if (IsRestoringDeletedXlink(result.mergeOptions, conflict))
            {
                // "switch" to manual because we are going to provide an ancestor
                result.mergeOptions |= MergeOptions.Manual;
            }

            if (!NeedProvideAncestor(result.mergeOptions))
            {
                return result;
            }

            result.ancestorCsetId = GetAncestorChangesetId(
                containerMergeSource, result.repInfo,
                conflict.Src, xlinkCsetResolver);
            return result;
        }

        /// <summary>
        /// For a subtractive container merge, the source is the xlink's base changeset instead of
        /// its current one. GetAncestorChangesetId mirrors this, so source and ancestor swap
        /// places.
        /// </summary>
        static long GetSourceChangesetId(
            MergeSource containerSource,
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            if (MergeOptionsChecker.IsSubstractive(containerSource.mergeOptions))
            {
                return GetBaseChangesetId(repInfo, srcDiff, xlinkCsetResolver);
            }

            return xlinkCsetResolver.Resolve(repInfo, srcDiff.Xlink);
        }

        static long GetDestinationChangesetId(
            RepositoryInfo repInfo,
            WritableXlinkConflict conflict,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            // In a copy merge, the destination is the base of the source diff rather than the
            // destination xlink's changeset.
            if (conflict.IsCopyMerge)
            {
                return GetBaseChangesetId(repInfo, conflict.Src, xlinkCsetResolver);
            }

            return xlinkCsetResolver.Resolve(repInfo, conflict.Dst.Xlink);
        }

        static long GetAncestorChangesetId(
            MergeSource containerSource,
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            if (MergeOptionsChecker.IsSubstractive(containerSource.mergeOptions))
            {
                return xlinkCsetResolver.Resolve(repInfo, srcDiff.Xlink);
            }

            return GetBaseChangesetId(repInfo, srcDiff, xlinkCsetResolver);
        }

        static bool NeedProvideAncestor(
            MergeOptions options)
        {
            return MergeOptionsChecker.IsInterval(options) ||
                MergeOptionsChecker.IsManual(options);
        }

        static bool IsRestoringDeletedXlink(
            MergeOptions options,
            WritableXlinkConflict conflict)
        {
            if (!MergeOptionsChecker.IsSubstractive(options))
            {
                return false;
            }

            return conflict.Src.BaseXlink == null;
        }

        /// <summary>
        /// An xlink with Added status has no base, so 0 is returned without calling the resolver.
        /// Otherwise the resolver maps the base xlink to a changeset.
        /// </summary>
        static long GetBaseChangesetId(
            RepositoryInfo repInfo,
            DiffXlinkChanged srcDiff,
            IResolveXlinkChangeset xlinkCsetResolver)
        {
            return srcDiff.Status == Codice.CM.Common.Merge.Difference.DiffNodeStatus.Added ?
                0 :
                xlinkCsetResolver.Resolve(repInfo, srcDiff.BaseXlink);
        }
    }
}
