/*
 * Matches reviews by title without reading title text for each row. Build runs the string
 * predicate once over the repository's review titles file and collects the offsets of the matching
 * names. Matches then looks up each row's TitleOffset in that set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTitleCondition : IFindCondition<ReviewRow>
    {
        /// <summary>
        /// Private, so instances come only from Build; an empty offset set matches no row.
        /// </summary>
        FindByReviewTitleCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        internal static IFindCondition<ReviewRow> Build(
            uint orgId, RepId repId, Func<string, bool> reviewTitleCondition,
            StorageFiles storageFiles)
        {
            HashSet<long> offsets = NameReader.ReadOffsets(
                reviewTitleCondition,
                storageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

            return new FindByReviewTitleCondition(offsets);
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mNameOffsets.Contains(current.TitleOffset);
        }

        HashSet<long> mNameOffsets;
    }
}
