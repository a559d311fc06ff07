using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    /// <summary>
    /// Returns the SEIDs allowed for one organization.
    /// </summary>
    public interface IAccessTokenAllowListQuery
    {
        List<SEID> GetAllowedSeids(uint orgId);

        /// <summary>
        /// The allowed users and groups apart. Both are null when everybody is allowed.
        /// </summary>
        List<SEID> GetAllowedUsers(uint orgId);

        List<SEID> GetAllowedGroups(uint orgId);
    }

    public interface IAccessTokenAllowListStore
    {
        /// <summary>
        /// A HashSet means no duplicate SEID within a single call.
        /// </summary>
        void AddAllowedSeids(uint orgId, HashSet<SEID> seids);

        void RemoveAllowedSeids(uint orgId, HashSet<SEID> seids);

        void RemoveAllAllowedSeids(uint orgId);
    }
}
