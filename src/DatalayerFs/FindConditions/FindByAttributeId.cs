/*
 * Filter that matches attribute rows whose Id equals the id fixed at construction, usable wherever
 * an IFindCondition<AttributeRow> is evaluated.
 */
namespace DatalayerFs.FindConditions
{
    public class FindByAttributeId : DatalayerFs.Serializers.IFindCondition<DatalayerFs.Serializers.AttributeRow>
    {
        public FindByAttributeId(int attributeId)
        {
            mTargetId = attributeId;
        }

        /// <summary>
        /// Explicit implementation, so Matches is reachable only through the interface.
        /// </summary>
        bool DatalayerFs.Serializers.IFindCondition<DatalayerFs.Serializers.AttributeRow>.Matches(
            ref DatalayerFs.Serializers.AttributeRow current)
        {
            return current.Id == mTargetId;
        }

        int mTargetId;
    }
}
