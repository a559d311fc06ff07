using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Names are tested once against the label names file to collect the offsets that match.
    /// Matching a row is then a set lookup on its NameOffset.
    /// </summary>
    internal class FindByLabelNameCondition : IFindCondition<LabelRow>
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> labelNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByLabelNameCondition(NameReader.ReadOffsets(
                labelNameCondition,
                storageFiles.GetRepositoryLabelNamesFile(orgId, repId)));
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mNameOffsets.Contains(current.NameOffset);
        }

        FindByLabelNameCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        readonly HashSet<long> mNameOffsets;
    }
}
