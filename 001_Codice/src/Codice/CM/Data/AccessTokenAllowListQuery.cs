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
