using System;
using System.Text;

using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands
{
    internal static class FileSimilarityCalculator
    {
        /// <summary>
        /// Given a deleted file this method calculates the number of changes
        /// that this file needs to become the added file.
        /// built following https://en.wikipedia.org/wiki/Edit_distance
        /// </summary>
        /// <returns>
        /// The amount of changes needed to transform the deleted file into the added one
        /// divided by the deleted file size (so that a element to change is 1)
        /// </returns>
        internal static double GetBinChangesPerUnit(
            long deletedSize, long addedSize, double maxAllowedChangesPerUnit)
        {
            // An empty deleted file only matches another empty file. This also avoids dividing by
            // zero.
            if (deletedSize == 0)
            {
                return addedSize == 0 ? 0 : double.PositiveInfinity;
            }

            double changesPerUnit = (Math.Abs(addedSize - deletedSize)) / (double)deletedSize;

            return changesPerUnit > maxAllowedChangesPerUnit ?
                double.PositiveInfinity :
                changesPerUnit;
        }

        /// <summary>
        /// Returns infinity when sizes rule out a match, or when FileDiff reports a negative value.
        /// Otherwise the changes per unit.
        /// </summary>
        internal static double GetTxtChangesPerUnit<T, U>(
            T deletedInfo, U addedInfo,
            double maxAllowedChangesPerUnit,
            ITxtContentInfoProvider<T> deletedInfoProvider,
            ITxtContentInfoProvider<U> addedInfoProvider)
        {
            if (!HasValidSizeForTxtChanges(
                    deletedInfoProvider.GetSize(deletedInfo),
                    addedInfoProvider.GetSize(addedInfo),
                    maxAllowedChangesPerUnit))
            {
                return double.PositiveInfinity;
            }

            double changes = FileDiff.GetChangesPerUnit(
                deletedInfoProvider.GetDiffComparable(deletedInfo),
                addedInfoProvider.GetDiffComparable(addedInfo),
                maxAllowedChangesPerUnit);

            return changes < 0 ? double.PositiveInfinity : changes;
        }

        /// <summary>
        /// Largest deleted size worth diffing against addedSize. Example: added 100, max 0.5 gives
        /// 3 * (100 + 200) = 900.
        /// </summary>
        internal static long MaxDeletedTxtSizeForAdded(long addedSize, double maxAllowedChangesPerUnit)
        {
            // A max of 1 or more means no size limit; it also avoids dividing by zero at 1.
            if (maxAllowedChangesPerUnit >= 1)
            {
                return long.MaxValue;
            }

            return 3 * (addedSize + (long)(addedSize / (1 - maxAllowedChangesPerUnit)));
        }

        static bool HasValidSizeForTxtChanges(
            long deletedSize, long addedSize, double maxAllowedChangesPerUnit)
        {
            //we add a safety margin so that if the change rate is *near* the threshold
            //we compute it anyway because the real change might be computed with a different
            //algorithm; the margin is bigger for small files
            if (deletedSize > MaxDeletedTxtSizeForAdded(addedSize, maxAllowedChangesPerUnit))
            {
                return false;
            }

            // Example: max 0.2 allows a size ratio of 0.6 for files under 300 and 0.4 for larger
            // ones.
            double safetyRateMultiplier = deletedSize < 300 ? 3 : 2;

            double safetyChangesPerUnit = safetyRateMultiplier * maxAllowedChangesPerUnit;
            //there are best algorithms to calculate edit distance but the sizes we're handling
            //are already relatively small so there's no need to get fancy
            double changes = FileSimilarityCalculator.GetBinChangesPerUnit(
                deletedSize, addedSize, safetyChangesPerUnit);

            return changes <= safetyChangesPerUnit;
        }

        internal interface IEncodingProvider
        {
            Encoding GetEncoding(string path);
        }

        internal interface ITxtContentInfoProvider<T>
        {
            long GetSize(T candidate);

            IDiffComparable GetDiffComparable(T candidate);
        }
    }
}
