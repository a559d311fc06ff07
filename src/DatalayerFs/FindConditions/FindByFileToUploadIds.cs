/*
 * Matches upload rows whose Id, decoded by FileToUploadInfoRow.GetId, is in a GUID set. The set is
 * stored by reference, not copied, so later changes to it affect matching.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByFileToUploadIds : IFindCondition<FileToUploadInfoRow>
    {
        internal FindByFileToUploadIds(HashSet<Guid> ids)
        {
            mTargetIds = ids;
        }

        bool IFindCondition<FileToUploadInfoRow>.Matches(
            ref FileToUploadInfoRow current)
        {
            return mTargetIds.Contains(FileToUploadInfoRow.GetId(ref current));
        }

        HashSet<Guid> mTargetIds;
    }
}
