/*
 * Filters review comments by location spec. Build runs the string predicate once over the
 * repository's review comment specs file, collecting through NameReader.ReadOffsets the offsets of
 * the names it accepts. Matches then only checks whether a row's LocationSpecOffset is in that
 * set, so no spec text is read while rows are scanned.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentLocationCondition :
        IFindCondition<ReviewCommentRow>
    {
        private readonly HashSet<long> mNameOffsets;

        /// <summary>
        /// Private, so instances come only from Build.
        /// </summary>
        private FindByReviewCommentLocationCondition(
            HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        internal static IFindCondition<ReviewCommentRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> commentLocationCondition,
            StorageFiles storageFiles)
        {
            HashSet<long> nameOffsets = NameReader.ReadOffsets(
                commentLocationCondition,
                storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));

            return new FindByReviewCommentLocationCondition(nameOffsets);
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mNameOffsets.Contains(current.LocationSpecOffset);
        }
    }
}
