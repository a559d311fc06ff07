/*
 * Manages users, groups, nested groups, memberships and per-organization authentication providers,
 * all addressed by name strings; users carry a password, groups do not.
 */
#nullable enable

using Codice.CM.Common;
using Codice.CM.Server.CloudProvider;

namespace WebAdmin.CloudApi.Controllers
{
    public interface ICloudSEIDProvider
    {
        void CreateUser(string user, string password);
        void UpdatePassword(string user, string password);
        void DeleteUser(string user);

        void CreateGroup(string group);
        void DeleteGroup(string group);
        void RenameGroup(string oldName, string newName);
        /// <summary>
        /// In all four membership methods the containing group comes first and the member being
        /// added or removed second.
        /// </summary>
        void AddGroupToGroup(string group, string groupToAdd);
        void RemoveGroupFromGroup(string group, string groupToRemove);
        void AddUserToGroup(string group, string userToAdd);
        void RemoveUserFromGroup(string group, string userToRemove);
        /// <summary>
        /// Provider name and config are plain strings, scoped by the organization argument.
        /// </summary>
        void CreateAuthProvider(string organization, string providerName, string providerConfig);
        void UpdateAuthProvider(string organization, string providerName, string providerConfig);
        void RemoveAuthProvider(string organization, string providerName);
        void ReloadUsersAndGroups();
        /// <summary>
        /// One lookup serves both users and groups, keyed by name.
        /// </summary>
        SEID GetSeidFromName(string userOrGroupName);
        void UpdateUsersAndGroups(OrganizationInfo info);
    }
}
