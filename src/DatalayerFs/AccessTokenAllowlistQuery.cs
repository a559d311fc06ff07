using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class AccessTokenAllowlistQuery : IAccessTokenAllowListQuery
    {
        internal AccessTokenAllowlistQuery(
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        List<SEID> IAccessTokenAllowListQuery.GetAllowedSeids(uint orgId)
        {
            IMemoryMappedStorageFile allowlistFile =
                mStorageFiles.TryGetAccessTokenAllowlistFile(orgId);

            if (allowlistFile == null)
            {
                // File doesn't exist. This is expected and means that the
                // allowlist hasn't been enforced on this repository.
                // Return the EVERYBODY SEID to allow everyone to connect.
                return new List<SEID> { SEIDConsts.EVERYBODY_SEID };
            }

            bool isFileEmpty;
            List<int> repositoriesSeidIdList =
                AccessTokenAllowlistReader.ReadAll(allowlistFile, out isFileEmpty);

            if (isFileEmpty)
            {
                // The fact that we read an empty list here suggests that
                // the access token allowlist file is corrupted, or is being
                // set up for the first time. In either case, return the
                // EVERYBODY SEID so that connections can proceed uninhibited.
                return new List<SEID> { SEIDConsts.EVERYBODY_SEID };
            }

            return repositoriesSeidIdList.Select(
                id => mSeidCache.GetRepositoriesSeid(orgId, id)
                ).ToList();
        }

        List<SEID> IAccessTokenAllowListQuery.GetAllowedUsers(uint orgId)
        {
            return GetAllowed(orgId, false);
        }

        List<SEID> IAccessTokenAllowListQuery.GetAllowedGroups(uint orgId)
        {
            return GetAllowed(orgId, true);
        }

        /// <summary>
        /// The everybody entry alone, as GetAllowedSeids returns it for an allowlist not set up,
        /// allows everybody, which is told by null.
        /// </summary>
        List<SEID> GetAllowed(uint orgId, bool bGroups)
        {
            List<SEID> allowed = ((IAccessTokenAllowListQuery)this).GetAllowedSeids(orgId);

            if (allowed.Count == 1 && allowed[0].Equals(SEIDConsts.EVERYBODY_SEID))
                return null;

            return allowed.Where(s => s.IsGroup == bGroups).ToList();
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
    }
}
