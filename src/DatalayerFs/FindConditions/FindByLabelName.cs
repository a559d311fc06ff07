/*
 * Matches labels by name. It resolves each row's NameOffset to text through NameReader and the
 * reader passed in, then compares with ==, which is ordinal and case-sensitive.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the labels with the given name.
    /// </summary>
    internal class FindByLabelName : IFindCondition<LabelRow>
    {
        string mTargetLabelName;
        PlasticBinaryReader mNamesReader;

        internal FindByLabelName(
            string labelName,
            PlasticBinaryReader namesReader)
        {
            mTargetLabelName = labelName;
            mNamesReader = namesReader;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // The name is read again for every row tested, using the reader held since
            // construction.
            return NameReader.ReadName(current.NameOffset, mNamesReader) == mTargetLabelName;
        }
    }
}
