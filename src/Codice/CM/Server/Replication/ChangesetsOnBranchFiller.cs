/*
 * Merges the changesets already stored for a branch with the complete changesets pushed for it,
 * dropping pushed ones whose GUID is already stored, and fills in the parent GUID of stored
 * changesets whose parent is a reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;
using Codice.CM.Data;
using Codice.CM.Data.Replication;
using Codice.Client.Common.Threading;

namespace Codice.CM.Server.Replication
{
    internal static class ChangesetsOnBranchFiller
    {
        /// <summary>
        /// Returns stored changesets first, then the new pushed ones; with no stored array the
        /// result is null when nothing was pushed. A stored ParentId below -1 marks a reference:
        /// e.g. -42 is looked up as 42 in referenceIdMappings and, if found, that GUID becomes
        /// ParentGUID; ids of -1 or more are left alone.
        /// </summary>
        internal static IList<ReplicatedChangesetInfo> CalculateChangesetsOnBranch(
            ReplicatedChangesetInfo[] storedChangesets,
            List<ReplicatedChangesetInfo> pushedCompleteCsetsInBranch,
            Dictionary<long, Guid> referenceIdMappings)
        {
            List<ReplicatedChangesetInfo> srcCsetInfos = new List<ReplicatedChangesetInfo>();

            HashSet<Guid> storedGuids = new HashSet<Guid>();

            if (storedChangesets != null)
            {
                foreach (ChangesetInfo storedCsetInfo in storedChangesets)
                {
                    storedGuids.Add(storedCsetInfo.GUID);
                }

                srcCsetInfos.AddRange(storedChangesets);
            }

            foreach (ReplicatedChangesetInfo csetInfo in pushedCompleteCsetsInBranch)
            {
                if (storedGuids.Contains(csetInfo.GUID))
                    continue;

                srcCsetInfos.Add(csetInfo);
            }

            if (storedChangesets == null)
            {
                if (srcCsetInfos.Count == 0)
                    return null;

                return srcCsetInfos;
            }

            foreach (ReplicatedChangesetInfo csetInfo in storedChangesets)
            {
                if (csetInfo.ParentId >= -1L)
                    continue;

                Guid referenceIdGuid;

                if (!referenceIdMappings.TryGetValue(-csetInfo.ParentId, out referenceIdGuid))
                    continue;

                csetInfo.ParentGUID = referenceIdGuid;
            }

            return srcCsetInfos;
        }
    }
}
