using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link names are tested once at build time against the link names file; the links then
    /// match by name offset alone.
    /// </summary>
    internal class FindByLinkNameCondition : IFindCondition<LinkRow>
    {
        FindByLinkNameCondition(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        internal static FindByLinkNameCondition Build(
            uint orgId,
            RepId repId,
            Func<string, bool> nameCondition,
            StorageFiles storageFiles)
        {
            return new FindByLinkNameCondition(NameReader.ReadOffsets(
                nameCondition, storageFiles.GetRepositoryLinkNamesFile(orgId, repId)));
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return mNameOffsets.Contains(current.NameOffset);
        }

        readonly HashSet<long> mNameOffsets;
    }
}
