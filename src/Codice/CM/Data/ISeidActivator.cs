/*
 * Tracks active and inactive users per organization. It moves a SEID between the two states, tests
 * for either state, and counts and lists each; InitializeFromAllRepositories works over every
 * repository.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISeidActivator
    {
        void ActivateUser(uint orgId, SEID seid);

        void DeactivateUser(uint orgId, SEID seid);

        bool IsActiveUser(uint orgId, SEID user);

        bool IsInactiveUser(uint orgId, SEID user);

        int GetNumActiveUsers(uint orgId);

        int GetNumInactiveUsers(uint orgId);

        SEID[] GetAllInactiveUsers(uint orgId);

        SEID[] GetAllActiveUsers(uint orgId);

        void InitializeFromAllRepositories(uint orgId);
    }
}
