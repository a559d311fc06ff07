/*
 * Picks the oldest changeset: any row replaces an empty result, and a later row replaces it only
 * with a non-negative id and a strictly earlier timestamp, so ties keep the earlier row.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class SelectOldestChangeset : ISelectFunction<ChangesetRow>
    {
        bool ISelectFunction<ChangesetRow>.IsSelected(
            ref ChangesetRow current, ref ChangesetRow result)
        {
            if (ChangesetRow.IsEmpty(ref result))
                return true;

            return current.ChangesetId >= 0
                && current.TimeStamp < result.TimeStamp;
        }
    }
}
