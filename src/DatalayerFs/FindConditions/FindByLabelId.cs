/*
 * Tests a label row by plain equality of its Id with the integer given at construction.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the label with the given identifier.
    /// </summary>
    public class FindByLabelId : IFindCondition<LabelRow>
    {
        int mTargetLabelId;

        public FindByLabelId(int labelId)
        {
            mTargetLabelId = labelId;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return current.Id == mTargetLabelId;
        }
    }
}
