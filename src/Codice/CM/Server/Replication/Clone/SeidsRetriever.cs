/*
 * Builds the replicated SEID list for a repository. It loads every SEID of the organization, asks
 * the resolver for each one's id within the repository, and pairs each SEID with its display name.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class SeidsRetriever
    {
        internal static List<ReplicatedSEID> RetrieveSEIDs(uint orgId, RepId repId,
            ISeidIdResolver seidIdResolver, INameFromSeid nameFromSeid, ISeidQuery seidQuery)
        {
            List<SEID> allSeids = GetAllSeids(orgId, seidQuery);
            // Values are matched by index, so the resolver's list has to follow the order of
            // allSeids and be at least as long.
            List<long> allSeidIds = seidIdResolver.ResolveSeidIds(repId, allSeids);

            List<ReplicatedSEID> result = new List<ReplicatedSEID>();

            for (int i = 0; i < allSeids.Count; i++)
            {
                SEID seid = allSeids[i];
                string name = nameFromSeid.GetNameFromSeid(seid);

                result.Add(new ReplicatedSEID(allSeidIds[i], seid, name));
            }

            return result;
        }

        /// <summary>
        /// Copies the non-generic IList into a typed list. The foreach cast throws if an element is
        /// not a SEID.
        /// </summary>
        static List<SEID> GetAllSeids(uint orgId, ISeidQuery seidQuery)
        {
            IList allSeids = seidQuery.GetAllSeid(orgId);

            List<SEID> result = new List<SEID>(allSeids.Count);

            foreach (SEID seid in allSeids)
            {
                result.Add(seid);
            }

            return result;
        }
    }
}
