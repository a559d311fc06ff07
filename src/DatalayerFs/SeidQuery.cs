/*
 * Answers SEID lookups for an organization in two ways. The interface methods go through
 * SeidCache. The static and testing helpers scan a seid file directly with find conditions,
 * turning matching rows into SEIDs or ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class SeidQuery : ISeidQuery
    {
        internal SeidQuery(StorageFiles storageFiles, Caches.SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        /// <summary>
        /// Compares only the Data of the two SEIDs, so other fields of the SEID, such as the group
        /// flag, do not affect the result.
        /// </summary>
        internal static bool IsOwnerSeid(SEID seid)
        {
            return seid.Data == SEIDConsts.OWNER_SEID.Data;
        }

        /// <summary>
        /// Collects the ids of rows in the repository seid file whose name satisfies the condition.
        /// Duplicate ids collapse in the set, and no matches give an empty set.
        /// </summary>
        internal static HashSet<int> FindRepositorySeidIdsForName(
            uint orgId, RepId repId,
            Func<string, bool> nameCondition,
            StorageFiles storageFiles)
        {
            IList<SeidRow> seidRows = SeidReader.Read(
                new FindBySeidNameCondition(nameCondition),
                storageFiles.GetRepositorySeidFile(orgId, repId));

            HashSet<int> seidIds = new HashSet<int>();

            foreach (SeidRow seidRow in seidRows)
            {
                seidIds.Add(seidRow.Id);
            }

            return seidIds;
        }

        /// <summary>
        /// Builds a find condition from the generic condition, turning each predicate into a seid
        /// condition for this repository. It then reads all matching rows and paginates them in
        /// memory. With limit 0 and offset 0 every row is returned. With limit 0 and offset 5 the
        /// first five rows are skipped and the rest kept. With limit 10 and offset 20, rows 20 to
        /// 29 are kept.
        /// </summary>
        internal static List<SEID> FindUsers(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles)
        {
            IFindCondition<SeidRow> condition = GenericConditionBuilder<SeidRow>.BuildFindCondition(
                genericCondition,
                predicate => SeidFindConditionBuilder.BuildFromPredicate(repId, predicate, storageFiles));

            List<SeidRow> seidRows = SeidReader.Read(
                condition,
                storageFiles.GetRepositorySeidFile(orgId, repId));

            if (paginationLimit != 0 || paginationOffset != 0)
            {
                var paginated = seidRows.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                    paginated = paginated.Take((int)paginationLimit);

                seidRows = paginated.ToList();
            }

            List<SEID> seids = new List<SEID>(seidRows.Count);

            foreach (SeidRow seidRow in seidRows)
            {
                seids.Add(SeidRow.BuildSeid(seidRow));
            }

            return seids;
        }

        internal SEID GetRepositorySEIDForTesting(uint orgId, RepId repId, int seidId)
        {
            return SeidRow.BuildSeid(SeidReader.ReadFirst(
                new FindBySeidId(seidId),
                mStorageFiles.GetRepositorySeidFile(orgId, repId)));
        }

        internal SEID GetRepositoriesSEIDForTesting(uint orgId, int seidId)
        {
            return SeidRow.BuildSeid(SeidReader.ReadFirst(
                new FindBySeidId(seidId),
                mStorageFiles.GetRepositoriesSeidFile(orgId)));
        }

        /// <summary>
        /// bActive is assigned from whatever ReadFirst returned, so it is meaningful only when the
        /// method returns true, that is, when a non-empty row was found.
        /// </summary>
        internal bool TryGetRepositorySEIDActivationForTesting(
            uint orgId, RepId repId, int seidId, out bool bActive)
        {
            SeidRow seidRow = SeidReader.ReadFirst(
                new FindBySeidId(seidId),
                mStorageFiles.GetRepositorySeidFile(orgId, repId));

            bActive = seidRow.IsActive;
            return !SeidRow.IsEmpty(ref seidRow);
        }

        /// <summary>
        /// Same as the repository variant, but looks up the organization-wide seid file.
        /// </summary>
        internal bool TryGetRepositoriesSEIDActivationForTesting(
            uint orgId, int seidId, out bool bActive)
        {
            SeidRow seidRow = SeidReader.ReadFirst(
                new FindBySeidId(seidId),
                mStorageFiles.GetRepositoriesSeidFile(orgId));

            bActive = seidRow.IsActive;
            return !SeidRow.IsEmpty(ref seidRow);
        }

        /// <summary>
        /// Starts from the SEIDs cached for the organization-wide file and appends those of every
        /// listed repository. A SEID stored in several files appears once for each file.
        /// </summary>
        List<SEID> ISeidQuery.GetAllSeid(uint orgId)
        {
            List<SEID> allSeids =
                mSeidCache.GetAllSeidsForRepositories(orgId);

            RepId[] repIdList = RepositoryQuery.GetRepIdList(
                orgId, null, mStorageFiles).ToArray();

            foreach (RepId repId in repIdList)
            {
                allSeids.AddRange(
                    mSeidCache.GetAllSeidsForRepository(orgId, repId));
            }

            return allSeids;
        }

        bool ISeidQuery.RepositorySeidExists(
            uint orgId, RepId repId, SEID seid)
        {
            return mSeidCache.ExistsRepositorySeid(orgId, repId, seid);
        }

        /// <summary>
        /// Returns the cached row id widened to long, or -1 when the SEID is not in that
        /// repository's cache.
        /// </summary>
        long ISeidQuery.GetRepositorySeidId(uint orgId, RepId repId, SEID seid)
        {
            int seidId;
            return mSeidCache.TryGetRepositorySeidId(orgId, repId, seid, out seidId) ?
                seidId : -1;
        }

        readonly StorageFiles mStorageFiles;
        readonly Caches.SeidCache mSeidCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
