/*
 * Filter that matches attribute realization rows whose Id equals the id given at construction.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByAttributeRealizationId : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationId(int attributeRealizationId)
        {
            mTargetId = attributeRealizationId;
        }

        /// <summary>
        /// Explicit implementation: callers reach Matches only through
        /// IFindCondition&lt;AttributeRealizationRow&gt;.
        /// </summary>
        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.Id == mTargetId;
        }

        int mTargetId;
    }
}
