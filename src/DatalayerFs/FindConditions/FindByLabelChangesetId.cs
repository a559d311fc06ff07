/*
 * Matches label rows whose changeset id equals the one given at construction.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions;

internal class FindByLabelChangesetId : IFindCondition<LabelRow>
{
    private int mTargetCsetId;

    internal FindByLabelChangesetId(int csetId)
    {
        mTargetCsetId = csetId;
    }

    /// <summary>
    /// Exact integer comparison only.
    /// </summary>
    bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        => current.ChangesetId == this.mTargetCsetId;
}
