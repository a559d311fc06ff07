/*
 * Validates names and forwards user and group edits to ManageUser for the users file and to
 * GroupConf for the groups file, which do the file work. Changes touching both files, such as
 * deleting or renaming a user, write the users file first and then update references in the groups
 * file. User holds a name and password and prints as the name followed by the one-way ciphered
 * password.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server.UpProvider
{
    public class User
    {
        public User(string userName, string password)
        {
            mUserName = userName;
            mPassword = password;
        }

        public string UserName
        {
            get { return mUserName; }
            set { mUserName = value; }
        }

        public string Password
        {
            get { return mPassword; }
            set { mPassword = value; }
        }

        public override string ToString()
        {
            // The password is ciphered one-way with the FIPS setting from ServerConf: user "dev"
            // prints as "dev:" followed by the cipher output.
            return mUserName + ":" + CryptoServices.GetOneWayCipherPassword(
                mPassword, ServerConf.Get().IsFIPSCompliant());
        }

        string mUserName;
        string mPassword;
    }

    public static class UserGroupManagement
    {
        public static void CreateUser(User user, string usersFile)
        {
            // Names are checked before anything is written; see IsValidName for the rules.
            if (!IsValidName(user.UserName))
                throw new CmException("UP_INVALID_USERNAME", new object[] { user.UserName });

            ManageUser.CreateUser(user, usersFile);
        }

        public static void CreateGroup(Group group, string groupsFile)
        {
            if (!IsValidName(group.GroupName))
                throw new CmException("UP_INVALID_GROUPNAME", new object[] { group.GroupName });

            GroupConf.CreateGroup(group, groupsFile);
        }

        public static bool CheckUserPassword(
            string userName,
            string password,
            string usersFile)
        {
            return ManageUser.CheckUserPassword(userName, password, usersFile);
        }

        public static void ResetUserPassword(
            string userName,
            string newPassword,
            string usersFile)
        {
            ManageUser.ResetUserPassword(userName, newPassword, usersFile);
        }

        public static void ChangeUserPassword(
            string userName,
            string oldPassword,
            string newPassword,
            string usersFile)
        {
            ManageUser.ChangeUserPassword(userName, oldPassword, newPassword, usersFile);
        }

        public static void AddUserToGroup(string userName, string groupName, string usersFile, string groupsFile)
        {
            // Adding a user to a group first checks that the user exists, while group-to-group
            // adds leave all checks to GroupConf.
            if (ManageUser.FindUser(userName, usersFile) == null)
                throw new CmException("UP_USER_NOT_EXISTS", new object[] { userName });

            GroupConf.AddUserToGroup(userName, groupName, groupsFile);
        }

        public static void AddGroupToGroup(string groupName, string groupToAdd, string groupsFile)
        {
            GroupConf.AddGroupToGroup(groupName, groupToAdd, groupsFile);
        }

        public static void DeleteUserFromGroup(string userName, string groupName, string usersFile, string groupsFile)
        {
            if (ManageUser.FindUser(userName, usersFile) == null)
                throw new CmException("UP_USER_NOT_EXISTS", new object[] { userName });

            GroupConf.DeleteUserFromGroup(userName, groupName, groupsFile);
        }

        public static void DeleteGroupFromGroup(string groupName, string groupToDelete, string groupsFile)
        {
            GroupConf.DeleteGroupFromGroup(groupName, groupToDelete, groupsFile);
        }

        public static void DeleteUser(string userName, string usersFile, string groupsFile)
        {
            // The user is removed from the users file and then from every group that lists it; if
            // the first call throws, the groups file is left as it was.
            ManageUser.DeleteUser(userName, usersFile);
            GroupConf.DeleteUserReferenceInGroups(userName, groupsFile);
        }

        public static void RenameUser(
            string oldName,
            string newName,
            string usersFile,
            string groupsFile)
        {
            // Only the new name is validated. Group references are renamed after the users file
            // has been updated.
            if (!IsValidName(newName))
                throw new CmException("UP_INVALID_USERNAME", new object[] { newName });

            ManageUser.RenameUser(oldName, newName, usersFile);
            GroupConf.UpdateUserReferenceInGroups(oldName, newName, groupsFile);
        }

        public static void RenameGroup(
            string oldName,
            string newName,
            string groupsFile)
        {
            if (!IsValidName(newName))
                throw new CmException("UP_INVALID_GROUPNAME", new object[] { newName });

            GroupConf.RenameGroup(oldName, newName, groupsFile);
        }

        public static void DeleteGroup(string groupName, string groupsFile)
        {
            GroupConf.DeleteGroup(groupName, groupsFile);
        }

        public static string[] GetMemberGroupsFromExistingMember(
            string name, bool bIsGroup, string usersFile, string groupsFile)
        {
            // The member must exist in the matching file, or UP_GROUP_NOT_EXISTS or
            // UP_USER_NOT_EXISTS is thrown, before GetMemberGroupsUnchecked is called.
            if (bIsGroup && GroupConf.FindGroup(name, groupsFile) == null)
                throw new CmException(@"UP_GROUP_NOT_EXISTS", new object[] { name });

            if (!bIsGroup && ManageUser.FindUser(name, usersFile) == null)
                throw new CmException(@"UP_USER_NOT_EXISTS", new object[] { name });

            return GroupConf.GetMemberGroupsUnchecked(name, bIsGroup, groupsFile);
        }

        public static List<string> GetUsers(string pattern, string usersFile)
        {
            return ManageUser.GetUsers(pattern, usersFile);
        }

        public static List<string> GetGroups(string pattern, string groupsFile)
        {
            return GroupConf.GetGroups(pattern, groupsFile);
        }

        public static List<SecurityMember> GetGroupMembers(string groupName, string usersFile, string groupsFile)
        {
            return GroupConf.GetGroupMembers(groupName, usersFile, groupsFile);
        }

        static bool IsValidName(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return false;

            if (userName.Contains(@":")) return false;
            if (userName[0] == '@') return false;

            return true;
        }
    }
}
