using Codice.CM.Common;

using SecurityManager;

namespace Codice.CM.Server.MergeRules
{
    /// <summary>
    /// Shared bypass predicate for the merge rules.
    ///
    /// The "Administrators" group check of SecurityFactory.IsAdministrator
    /// is always honoured. In cloud mode, a member of the cloud
    /// Administrators group is accepted as well; outside cloud mode the
    /// result is exactly IsAdministrator's.
    /// </summary>
    internal static class CheckMergeRulesBypass
    {
        /// <summary>
        /// IsAdministrator optionally OR'd with cloud "all administrators".
        /// Non-cloud == IsAdministrator exactly (cloud-only branch, additive).
        /// </summary>
        internal static bool CanBypass(uint orgId, SEID user)
        {
            // The plain administrator check comes first and is never overridden, so the cloud
            // branch can only add bypass rights, never remove them.
            if (SecurityFactory.IsAdministrator(orgId, user))
                return true;

            // Outside cloud mode the result is exactly what IsAdministrator returned.
            if (!ServerConf.Get().IsCloud2())
                return false;

            // In cloud mode, membership in the cloud Administrators group also grants the bypass.
            return SecurityFactory.IsUserContainedOn(
                orgId,
                user,
                DefaultGroups.Cloud.Seids.Administrators);
        }
    }
}
