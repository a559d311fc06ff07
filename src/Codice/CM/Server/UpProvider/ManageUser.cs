/*
 * Reads and edits a plain-text users file in which each non-blank line holds exactly two
 * colon-separated fields, a user name and a stored password value. Each lookup scans the file from
 * the start through FindUser, which matches names case-sensitively and returns the raw line. Edits
 * then pass that exact line to FileOperations to be replaced or deleted. Password changes store
 * the output of CryptoServices.GetOneWayCipherPassword, while password checks compare the stored
 * field with the given string directly. A line with any other field count makes parsing throw
 * UP_CORRUPT_USER_INFO.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server.UpProvider
{
    // This static class give us an api for manage users conections
    public static class ManageUser
    {
        /// <summary>
        /// Filters like GroupConf.GetGroups: a case-sensitive substring match, with every name
        /// returned for an empty pattern.
        /// </summary>
        internal static List<string> GetUsers(string pattern, string usersFile)
        {
            List<string> userNames = new List<string>();

            using (StreamReader streamReader = FileOperations.BuildStreamReader(usersFile))
            {
                string userLine;
                while ((userLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(userLine))
                        continue;

                    string username = ManageUser.GetUserNameFromUserLine(userLine);

                    if (string.IsNullOrEmpty(username))
                        continue;

                    if (!string.IsNullOrEmpty(pattern))
                    {
                        if (username.IndexOf(pattern) == -1)
                            continue;
                    }

                    userNames.Add(username);
                }
            }

            return userNames;
        }

        internal static Dictionary<string, string> GetUsersWithPasswords(string usersFile)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (StreamReader streamReader = FileOperations.BuildStreamReader(usersFile))
            {
                string userLine;
                while ((userLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(userLine))
                        continue;

                    string[] userInfo = ManageUser.GetUserInfo(userLine);

                    // When a name appears on more than one line, the password from the first line
                    // is kept.
                    if (!result.ContainsKey(userInfo[0]))
                        result[userInfo[0]] = userInfo[1];
                }
            }

            return result;
        }

        internal static void CreateUser(User user, string usersFile)
        {
            if (ManageUser.FindUser(user.UserName, usersFile) != null)
            {
                throw new CmException("UP_USER_ALREADY_EXISTS", user.UserName);
            }

            // The text written is whatever User.ToString returns, and later reads can parse it
            // only if it splits into exactly two colon-separated fields. A newline is written
            // first only when the file already has content.
            using (StreamWriter streamWriter = FileOperations.BuildStreamWriter(usersFile, true))
            {
                // Position !=0 -> anything wrote on filde
                if (streamWriter.BaseStream.Position != 0)
                    streamWriter.Write(streamWriter.NewLine);

                streamWriter.Write(user.ToString());
            }
        }

        public static void DeleteUser(string userName, string usersFile)
        {
            string userLine = FindUser(userName, usersFile);

            if (userLine == null)
            {
                throw new CmException("UP_USER_NOT_EXISTS", userName);
            }

            // Only the users file changes; group lines that name this user are left as they are.
            FileOperations.DeleteLineFromFile(userLine, usersFile);
        }

        public static void RenameUser(string oldName, string newName, string usersFile)
        {
            if (FindUser(newName, usersFile) != null)
            {
                throw new CmException("UP_USER_ALREADY_EXISTS", newName);
            }

            string userLine = FindUser(oldName, usersFile);
            if (userLine == null)
            {
                throw new CmException("UP_USER_NOT_EXISTS", oldName);
            }

            // Replacing "oldName:" rather than the bare name leaves the password field intact:
            // "alice:xyz" becomes "bob:xyz".
            string newUserLine = userLine.Replace(oldName + ":", newName + ":");

            FileOperations.ReplaceLineInFile(userLine, newUserLine, usersFile);
        }

        internal static bool CheckUserPassword(string userName, string password, string usersFile)
        {
            string userLine = ManageUser.FindUser(userName, usersFile);
            if (userLine == null)
            {
                throw new CmException("UP_USER_NOT_EXISTS", userName);
            }

            // A missing user throws; it does not return false.
            return ManageUser.CheckPasswordOnUserLine(userLine, password);
        }

        internal static void ResetUserPassword(string userName, string newPassword, string usersFile)
        {
            string userLine = ManageUser.FindUser(userName, usersFile);
            if (userLine == null)
            {
                throw new CmException("UP_USER_NOT_EXISTS", userName);
            }

            DoChangePassword(userLine, newPassword, usersFile);
        }

        internal static void ChangeUserPassword(string userName, string oldPassword, string newPassword, string usersFile)
        {
            string userLine = ManageUser.FindUser(userName, usersFile);
            if (userLine == null)
            {
                throw new CmException("UP_USER_NOT_EXISTS", userName);
            }

            // The old password must match before the new one is stored.
            if (!CheckPasswordOnUserLine(userLine, oldPassword))
            {
                throw new CmException("UP_INVALID_PASSWORD");
            }

            DoChangePassword(userLine, newPassword, usersFile);
        }

        public static bool UsersAreEmpty(string usersFile)
        {
            using (StreamReader streamReader = FileOperations.BuildStreamReader(usersFile))
            {
                string userLine;

                // Returns true for an empty file or a file with only blank lines.
                while ((userLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(userLine))
                        continue;

                    return false;
                }
            }

            return true;
        }

        public static string FindUser(string userName, string usersFile)
        {
            using (StreamReader streamReader = FileOperations.BuildStreamReader(usersFile))
            {
                string userLine;

                // Names are compared case-sensitively (ignoreCase is false), unlike group names in
                // GroupConf.FindGroup, and the first matching line wins.
                while ((userLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(userLine))
                        continue;

                    // Compare
                    if (string.Compare(ManageUser.GetUserNameFromUserLine(userLine), userName, false) == 0)
                        return userLine;
                }

                // User not found
                return null;
            }
        }

        //
        // ---- Private functions ---- 
        //

        private static string GetUserNameFromUserLine(string userLine)
        {
            return ManageUser.GetUserInfo(userLine)[0];
        }

        private static string GetPasswordFromUserLine(string userLine)
        {
            return ManageUser.GetUserInfo(userLine)[1];
        }

        private static string[] GetUserInfo(string userLine)
        {
            // A line with no colon or with more than one is rejected, so neither field can contain
            // ':'.
            string[] userInfo = userLine.Split(":".ToCharArray());

            if (userInfo.Length != 2)
            {
                throw new CmException("UP_CORRUPT_USER_INFO", userLine);
            }

            return userInfo;
        }

        private static bool CheckPasswordOnUserLine(string userLine, string passwordToCheck)
        {
            string password = ManageUser.GetPasswordFromUserLine(userLine);

            // Compares the stored field with passwordToCheck exactly as given and
            // case-sensitively; no cipher is applied here.
            return string.Compare(password, passwordToCheck) == 0 ? true : false;
        }

        // This method do not check old password
        private static void DoChangePassword(string userLine, string password, string usersFile)
        {
            // Replaces the stored password text in the line with the cipher of the new password,
            // using the FIPS setting from ServerConf, and then swaps the whole line in the file.
            string newUserLine = userLine.Replace(GetPasswordFromUserLine(userLine), 
                CryptoServices.GetOneWayCipherPassword(password, ServerConf.Get().IsFIPSCompliant()));

            FileOperations.ReplaceLineInFile(userLine, newUserLine, usersFile);
        }
    }
}
