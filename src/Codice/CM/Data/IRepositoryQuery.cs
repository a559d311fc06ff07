/*
 * Read-only lookups of repository records within an organization, by RepId, name, old name or
 * Guid. Lists can be filtered by a nullable RepositoryType or by a set of types. Deleted
 * repositories are read through their own methods, separate from the plain lookups.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IRepositoryQuery
    {
        /// <summary>
        /// The only method here with no orgId, so the next id it returns is not scoped to an
        /// organization.
        /// </summary>
        long GetNextRepositoriesObjectId();

        /// <summary>
        /// type is nullable, the same filter that GetRepIdList takes.
        /// </summary>
        List<RepositoryInfo> GetAllRepositories(uint orgId, RepositoryType? type);

        List<RepositoryInfo> GetRepositoryInfoListByIds(uint orgId, HashSet<RepId> repIds);

        RepositoryInfo GetRepositoryInfo(uint orgId, RepId repId);

        RepositoryInfo GetRepositoryInfoByName(uint orgId, string name);

        RepositoryInfo GetRepositoryInfoByOldName(uint orgId, string name);

        RepositoryInfo GetRepositoryInfoByGuid(uint orgId, Guid guid);

        Guid GetRepositoryGuid(uint orgId, RepId repId);

        List<RepId> GetRepIdList(uint orgId, RepositoryType? type);

        List<RepId> GetRepIdListByTypes(uint orgId, HashSet<RepositoryType> types);

        /// <summary>
        /// Lists repository ids nested in repId; includeDeleted decides whether deleted ones are
        /// listed too.
        /// </summary>
        List<RepId> GetRepositoryIdListInsideRepository(uint orgId, RepId repId, bool includeDeleted);

        bool RepositoryExistsByName(uint orgId, string name);

        bool RepositoryExistsByRepId(uint orgId, RepId repId);

        RepId GetRepositoryId(uint orgId, string name);

        RepositoryType GetRepositoryTypeByRepId(uint orgId, RepId repId);

        RepositoryType GetDeletedRepositoryTypeByRepId(uint orgId, RepId repId);

        RepositoryInfo GetDeletedRepositoryInfoById(uint orgId, RepId repId);

        RepositoryInfo GetDeletedRepositoryInfoByGuid(uint orgId, Guid guid);

        Dictionary<RepId, DateTime> GetDeletedRepositoryTimestamps(uint orgId, HashSet<RepId> repIds);

        /// <summary>
        /// Given any repository id, returns the record of its root repository.
        /// </summary>
        RepositoryInfo GetRootRepositoryInfoForRepId(uint orgId, RepId repId);
    }
}
