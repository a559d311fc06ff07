/*
 * Gives the web admin access to the server's authentication settings. One group of methods wraps
 * UserGroupManagement to list, create, rename and delete users and groups in the users and groups
 * files, and to manage group membership. The others read and write the LDAP and SAML sections of
 * the server configuration. GetUpConfiguration builds a full snapshot by listing users first and
 * then filling in each user's groups from the group member lists. The two Save methods reload the
 * configuration file, change their own section and the working mode settings, and write the file
 * back.
 */
using System;
using System.IO;
using System.Collections.Generic;

using WebAdmin.Configuration.Models;

using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.Utils;

namespace WebAdmin.Configuration.Controllers.Authentication
{
    internal static class AuthConfiguration
    {
        /// <summary>
        /// Falls back to NameWorkingMode when the text is null, empty or not an enum member name.
        /// </summary>
        internal static SEIDWorkingMode GetSeidWorkingMode(string workingMode)
        {
            SEIDWorkingMode result;
            return Enum.TryParse(workingMode, out result) ? result : SEIDWorkingMode.NameWorkingMode;
        }

        /// <summary>
        /// Builds a snapshot of every user and every group. The dictionary lets each group's member
        /// list be mapped back to the user objects already added. Each user ends up with the groups
        /// that list them directly: nested group members are skipped, and members missing from the
        /// users list are ignored.
        /// </summary>
        internal static UpConfigurationModel GetUpConfiguration(
            string usersFile, string groupsFile)
        {
            List<string> users = UserGroupManagement.GetUsers(null, usersFile);
            List<string> groups = UserGroupManagement.GetGroups(null, groupsFile);

            Dictionary<string, UserModel> userModelsPerName = new Dictionary<string, UserModel>();

            UpConfigurationModel result = new UpConfigurationModel();
            result.Users = new List<UserModel>();

            foreach (string user in users)
            {
                UserModel userModel = new UserModel();
                userModel.Name = user;
                userModel.Groups = new List<string>();

                result.Users.Add(userModel);
                // Dictionary.Add throws if the users list holds the same name twice.
                userModelsPerName.Add(user, userModel);
            }

            result.Groups = new List<GroupModel>();

            foreach (string group in groups)
            {
                GroupModel groupModel = GetGroupModel(
                    group, usersFile, groupsFile);
                result.Groups.Add(groupModel);

                foreach (MemberModel member in groupModel.Members)
                {
                    UserModel userModel;

                    if (member.IsGroup)
                        continue;

                    if (!userModelsPerName.TryGetValue(member.Name, out userModel))
                        continue;

                    userModel.Groups.Add(group);
                }
            }

            return result;
        }

        internal static void AddUser(
            string userName, string password,
            string usersFile)
        {
            UserGroupManagement.CreateUser(
                new User(userName, password), usersFile);
        }

        internal static void DeleteUser(
            string userName, string usersFile, string groupsFile)
        {
            UserGroupManagement.DeleteUser(
                userName, usersFile, groupsFile);
        }

        internal static void RenameUser(
            string oldName, string newName, string usersFile, string groupsFile)
        {
            UserGroupManagement.RenameUser(
                oldName, newName, usersFile, groupsFile);
        }

        internal static void AddGroup(string groupName, string groupsFile)
        {
            UserGroupManagement.CreateGroup(
                new Group(groupName), groupsFile);
        }

        internal static void DeleteGroup(string groupName, string groupsFile)
        {
            UserGroupManagement.DeleteGroup(
                groupName, groupsFile);
        }

        internal static void RenameGroup(string oldName, string newName, string groupsFile)
        {
            UserGroupManagement.RenameGroup(
                oldName, newName, groupsFile);
        }

        /// <summary>
        /// The model's Member is passed before its Group here, while AddGroupToGroup below passes
        /// the Group first.
        /// </summary>
        internal static void AddUserToGroup(AddMemberModel model,
            string usersFile, string groupsFile)
        {
            UserGroupManagement.AddUserToGroup(
                model.Member, model.Group, usersFile, groupsFile);
        }

        internal static void AddGroupToGroup(AddMemberModel model, string groupsFile)
        {
            UserGroupManagement.AddGroupToGroup(
                model.Group, model.Member, groupsFile);
        }

        internal static void DeleteUserFromGroup(string member, string group,
            string usersFile, string groupsFile)
        {
            UserGroupManagement.DeleteUserFromGroup(
                member, group, usersFile, groupsFile);
        }

        /// <summary>
        /// The group is passed before the member, the reverse of this method's own parameter order.
        /// </summary>
        internal static void DeleteGroupFromGroup(string member, string group, string groupsFile)
        {
            UserGroupManagement.DeleteGroupFromGroup(
                group, member, groupsFile);
        }

        internal static void ChangeUserPassword(string userName, string newPassword, string usersFile)
        {
            UserGroupManagement.ResetUserPassword(
                userName, newPassword, usersFile);
        }

        internal static bool ExistsUser(string userName, string usersFile)
        {
            return ManageUser.FindUser(userName, usersFile) != null;
        }

        /// <summary>
        /// Returns null when the groups file has no such group, so callers can tell a missing group
        /// apart from one with no members.
        /// </summary>
        internal static GroupModel GetGroup(string group, string usersFile, string groupsFile)
        {
            if (string.IsNullOrEmpty(
                GroupConf.FindGroup(group, groupsFile)))
                return null;

            return GetGroupModel(group, usersFile, groupsFile);
        }

        /// <summary>
        /// Creates either file as empty when it is missing, so the user and group calls above have
        /// files to read. Existing files are left untouched.
        /// </summary>
        internal static void EnsureFilesExist(
            string usersFile, string groupsFile)
        {
            if (!File.Exists(usersFile))
                File.WriteAllText(usersFile, string.Empty);

            if (File.Exists(groupsFile))
                return;

            File.WriteAllText(groupsFile, string.Empty);
        }

        /// <summary>
        /// Lists the group's direct members, both users and groups, each tagged with IsGroup.
        /// </summary>
        static GroupModel GetGroupModel(string group, string usersFile, string groupsFile)
        {
            GroupModel result = new GroupModel();
            result.Name = group;
            result.Members = new List<MemberModel>();

            foreach (SecurityMember member in
                  UserGroupManagement.GetGroupMembers(group, usersFile, groupsFile))
            {
                MemberModel memberModel = new MemberModel();
                memberModel.Name = member.Name;
                memberModel.IsGroup = member.IsGroup;
                result.Members.Add(memberModel);
            }

            return result;
        }

        /// <summary>
        /// Reads the LDAP settings. An empty SecurityConfig leaves the server, port, type,
        /// credentials and domain at their model defaults. The token key prefers TokenPrivateKey
        /// and falls back to LdapTokenPrivateKey. A missing LdapSettings section is replaced by a
        /// fresh instance, so the display name and timeout come from its defaults.
        /// </summary>
        internal static LdapConfigurationModel GetLdapConfiguration(ServerConfigData serverConf)
        {
            LdapConfigurationModel result = new LdapConfigurationModel();

            LdapParameters ldapParams = string.IsNullOrEmpty(serverConf.SecurityConfig) ? null :
                ConvertLdapParameter.FromSecurityConfigString(serverConf.SecurityConfig);

            if (ldapParams != null)
            {
                result.Server = ldapParams.server;
                result.Port = ldapParams.port;
                result.ServerType = GetLdapServerType(ldapParams.typeOfServer);
                result.UserName = ldapParams.username;
                result.Password = ldapParams.password;
                result.Domain = LdapDomainConverter.GetDcDomain(ldapParams.domain);
            }

            result.TokenEncryptionKey = string.IsNullOrEmpty(serverConf.TokenPrivateKey) ?
                serverConf.LdapTokenPrivateKey : serverConf.TokenPrivateKey;

            LdapSettings ldapSettings = serverConf.LdapSettings == null ?
                new LdapSettings() : serverConf.LdapSettings;

            result.UserDisplayName = ldapSettings.UserDisplayNameAttribute;
            result.Timeout = ldapSettings.TimeoutSeconds;
            result.DisableUserReload =
                GetBoolValue(serverConf.DisableReloadUsers);
            result.UsePlasticGroups =
                WorkingModeSettings.IsUsingMixedUPGroupsAuthentication(serverConf);
            result.IgnoreLDAPGroups =
                WorkingModeSettings.HasToExcludeGroupsFromMainWorkingMode(serverConf);

            return result;
        }

        /// <summary>
        /// The LdapSettings section is replaced by a new instance rather than updated, so only the
        /// display name and timeout carry over from the model. The new token key is written to
        /// TokenPrivateKey, which GetLdapConfiguration reads first.
        /// </summary>
        internal static void SaveLdapConfiguration(
            LdapConfigurationModel model, string serverConfFile)
        {
            LdapParameters ldapParams = BuildLdapParameters(model);

            ServerConfigData serverConfig =
                ServerConfigDataFile.Load(serverConfFile);

            serverConfig.SecurityConfig =
                ConvertLdapParameter.ToSecurityConfigString(ldapParams);
            serverConfig.TokenPrivateKey = model.TokenEncryptionKey;
            serverConfig.LdapSettings = new LdapSettings();
            serverConfig.LdapSettings.UserDisplayNameAttribute = model.UserDisplayName;
            serverConfig.LdapSettings.TimeoutSeconds = model.Timeout;
            // Stored as "true" or "false", which GetBoolValue reads back.
            serverConfig.DisableReloadUsers = model.DisableUserReload.ToString().ToLower();
            serverConfig.WorkingModeSettings = WorkingModeSettings.ToString(
                model.UsePlasticGroups, model.IgnoreLDAPGroups);

            ServerConfigDataFile.Save(serverConfFile, serverConfig);
        }

        /// <summary>
        /// The server type is stored as its enum name and the port as text. The password is
        /// ciphered before it goes into the parameters.
        /// </summary>
        internal static LdapParameters BuildLdapParameters(LdapConfigurationModel model)
        {
            return new LdapParameters(
                model.ServerType.ToString(),
                model.Server,
                model.Port.ToString(),
                model.UserName,
                CryptoServices.GetCipherPassword(model.Password),
                model.Domain);
        }

        /// <summary>
        /// An unknown or empty stored type is shown as ActiveDirectory.
        /// </summary>
        static TypeOfLDAPServer GetLdapServerType(string serverType)
        {
            TypeOfLDAPServer result;
            return Enum.TryParse(serverType, out result) ?
                result : TypeOfLDAPServer.ActiveDirectory;
        }

        /// <summary>
        /// Only "true" or "yes", in any case, count as true. Null, empty or any other text gives
        /// false.
        /// </summary>
        static bool GetBoolValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            return string.Compare(value, "true", true) == 0 ||
                string.Compare(value, "yes", true) == 0;
        }

        /// <summary>
        /// With no SAML section, the model has empty fields and 0 validity days. Otherwise the
        /// stored client secret is deciphered so the form can show it in clear.
        /// </summary>
        internal static SamlConfigurationModel GetSamlConfiguration(ServerConfigData serverConf)
        {
            if (serverConf.SamlSettings == null)
            {
                return new SamlConfigurationModel {AbsoluteSessionValidityInDays = 0};
            }

            SamlConfigurationModel result = new SamlConfigurationModel()
            {
                SignOnUrl = serverConf.SamlSettings.SignOnUrl,
                IdPMetadata = serverConf.SamlSettings.IdPMetadata,
                Issuer = serverConf.SamlSettings.Issuer,
                AbsoluteSessionValidityInDays = serverConf.SamlSettings.AbsoluteSessionValidityInDays,
                GraphApiTenantId = serverConf.SamlSettings.GraphApiTenantId,
                GraphApiClientId = serverConf.SamlSettings.GraphApiClientId,
                GraphApiClientSecret = CryptoServices.GetClearPassword(
                    serverConf.SamlSettings.GraphApiClientSecret)
            };

            return result;
        }

        /// <summary>
        /// Updates the existing SAML section, or creates one if there is none, and stores the
        /// client secret ciphered. The working mode settings are reset with both options false, so
        /// saving SAML turns off the mixed-group and exclude-group options set by the LDAP save.
        /// </summary>
        internal static void SaveSamlConfiguration(
            SamlConfigurationModel model, string serverConfFile)
        {
            ServerConfigData serverConfig =
                ServerConfigDataFile.Load(serverConfFile);

            if (serverConfig.SamlSettings == null)
                serverConfig.SamlSettings = new SamlSettings();

            serverConfig.SamlSettings.SignOnUrl = model.SignOnUrl;
            serverConfig.SamlSettings.IdPMetadata = model.IdPMetadata;
            serverConfig.SamlSettings.Issuer = model.Issuer;
            serverConfig.SamlSettings.AbsoluteSessionValidityInDays = model.AbsoluteSessionValidityInDays;
            serverConfig.SamlSettings.GraphApiTenantId = model.GraphApiTenantId;
            serverConfig.SamlSettings.GraphApiClientId = model.GraphApiClientId;
            serverConfig.SamlSettings.GraphApiClientSecret = CryptoServices.GetCipherPassword(
                model.GraphApiClientSecret);

            serverConfig.WorkingModeSettings =
                WorkingModeSettings.ToString(false, false);

            ServerConfigDataFile.Save(serverConfFile, serverConfig);
        }
    }
}
