/*
 * Adapts the server's cloud security provider to the ICloudSEIDProvider interface used by the
 * cloud organization controllers. The factory looks up the organization's auth provider through
 * SecurityManager.SecurityFactory and wraps it only when it is a CloudProvider; for any other
 * provider the caller receives null. Each interface method forwards its arguments unchanged to the
 * wrapped provider. GetSeidFromName instead goes through the ISEIDProvider view of the provider
 * and turns the matching security member into a SEID.
 */
using Codice.CM.Common;
using Codice.CM.Server.CloudProvider;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class CloudSEIDProviderFactory : ICloudSEIDProviderFactory
    {
        /// <summary>
        /// Can return null when the organization's provider is not a CloudProvider, so callers must
        /// check the result before using it.
        /// </summary>
        ICloudSEIDProvider ICloudSEIDProviderFactory.GetAuthProvider(string organization)
        {
            return CloudSEIDProvider.FromSEIDProvider(
                SecurityManager.SecurityFactory.GetAuthProvider(organization));
        }
    }

    public class CloudSEIDProvider : ICloudSEIDProvider
    {
        /// <summary>
        /// Private so that instances come only from FromSEIDProvider, which guarantees the wrapped
        /// object is a non-null CloudProvider.
        /// </summary>
        private CloudSEIDProvider(Codice.CM.Server.CloudProvider.CloudProvider actualProvider)
        {
            mActualProvider = actualProvider;
        }

        void ICloudSEIDProvider.CreateUser(string user, string password)
        {
            mActualProvider.CreateUser(user, password);
        }

        void ICloudSEIDProvider.UpdatePassword(string user, string password)
        {
            mActualProvider.UpdatePassword(user, password);
        }

        void ICloudSEIDProvider.DeleteUser(string user)
        {
            mActualProvider.DeleteUser(user);
        }

        void ICloudSEIDProvider.CreateGroup(string group)
        {
            mActualProvider.CreateGroup(group);
        }

        void ICloudSEIDProvider.DeleteGroup(string group)
        {
            mActualProvider.DeleteGroup(group);
        }

        void ICloudSEIDProvider.RenameGroup(string oldName, string newName)
        {
            mActualProvider.RenameGroup(oldName: oldName, newName: newName);
        }

        void ICloudSEIDProvider.AddUserToGroup(
            string group, string userToAdd)
        {
            mActualProvider.AddUserToGroup(group, userToAdd);
        }

        void ICloudSEIDProvider.RemoveUserFromGroup(
            string group, string userToRemove)
        {
            mActualProvider.RemoveUserFromGroup(group, userToRemove);
        }

        void ICloudSEIDProvider.AddGroupToGroup(
            string group, string groupToAdd)
        {
            mActualProvider.AddGroupToGroup(group, groupToAdd);
        }

        void ICloudSEIDProvider.RemoveGroupFromGroup(
            string group, string groupToRemove)
        {
            mActualProvider.RemoveGroupFromGroup(group, groupToRemove);
        }

        void ICloudSEIDProvider.CreateAuthProvider(
            string organization, string providerName, string providerConfig)
        {
            mActualProvider.CreateAuthProvider(organization, providerName, providerConfig);
        }

        void ICloudSEIDProvider.UpdateAuthProvider(
            string organization, string providerName, string providerConfig)
        {
            mActualProvider.UpdateAuthProvider(organization, providerName, providerConfig);
        }

        void ICloudSEIDProvider.RemoveAuthProvider(string organization, string providerName)
        {
            mActualProvider.RemoveAuthProvider(organization, providerName);
        }

        /// <summary>
        /// The interface name differs from the provider's: this call maps to RefreshUsersAndGroups.
        /// </summary>
        void ICloudSEIDProvider.ReloadUsersAndGroups()
        {
            mActualProvider.RefreshUsersAndGroups();
        }

        /// <summary>
        /// Public rather than an explicit interface member. It resolves the name through the
        /// ISEIDProvider cast and returns null when no user or group matches; otherwise the SEID
        /// carries the member's name and whether it is a group.
        /// </summary>
        public SEID GetSeidFromName(string userOrGroupName)
        {
            SecurityMember foundMember =
                ((Codice.CM.Server.ISEIDProvider)mActualProvider).GetSecurityMemberFromName(userOrGroupName);

            if (foundMember == null)
                return null;

            return new SEID(foundMember.Name, foundMember.IsGroup);
        }

        void ICloudSEIDProvider.UpdateUsersAndGroups(OrganizationInfo info)
        {
            mActualProvider.UpdateUsersAndGroups(info);
        }

        /// <summary>
        /// The type pattern fails both for null and for any other ISEIDProvider implementation, and
        /// in both cases the method returns null.
        /// </summary>
        public static CloudSEIDProvider FromSEIDProvider(Codice.CM.Server.ISEIDProvider seidProvider)
        {
            if (seidProvider is Codice.CM.Server.CloudProvider.CloudProvider actualyProvider)
                return new CloudSEIDProvider(actualyProvider);

            return null;
        }

        /// <summary>
        /// Assigned once in the constructor and never null, given how FromSEIDProvider builds
        /// instances.
        /// </summary>
        readonly Codice.CM.Server.CloudProvider.CloudProvider mActualProvider;
    }

}
