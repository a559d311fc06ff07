/*
 * Stands in for the organization store: TryRead always reports nothing stored and returns null,
 * and Write discards its argument.
 */
using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    internal class TestStoreOrganizationInfo : IStoreOrganizationInfo
    {
        bool IStoreOrganizationInfo.TryRead(out OrganizationInfo orgInfo)
        {
            orgInfo = null;
            return false;
        }

        void IStoreOrganizationInfo.Write(OrganizationInfo orgInfo)
        {
        }
    }
}
