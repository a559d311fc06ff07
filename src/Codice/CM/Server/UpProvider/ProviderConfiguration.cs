/*
 * Finds users.conf and groups.conf in the folder returned by ApplicationLocation.GetAppPath. The
 * normal getters create an empty file on first use when it is missing, while the testing getters
 * return the same paths without creating anything.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server.UpProvider
{
    public class ProviderConfiguration
    {
        public static string GetUsersFilePathForTesting()
        {
            return Path.Combine(GetExecutingAssemblyPath(), USERS_FILE_NAME);
        }

        public static string GetGroupsFilePathForTesting()
        {
            return Path.Combine(GetExecutingAssemblyPath(), GROUPS_FILE_NAME);
        }

        public static string GetUsersFile()
        {
            string usersFile = Path.Combine(GetExecutingAssemblyPath(), USERS_FILE_NAME);

            if (!File.Exists(usersFile))
                CreateEmptyFile(usersFile);

            return usersFile;
        }

        public static string GetGroupsFile()
        {
            string groupsFile = Path.Combine(GetExecutingAssemblyPath(), GROUPS_FILE_NAME);

            if (!File.Exists(groupsFile))
                CreateEmptyFile(groupsFile);

            return groupsFile;
        }

        static string GetExecutingAssemblyPath()
        {
            return ApplicationLocation.GetAppPath();
        }

        static void CreateEmptyFile(string fileName)
        {
            StreamWriter sw = null;

            try
            {
                // CreateText truncates an existing file, so it is only called after File.Exists
                // has returned false.
                sw = File.CreateText(fileName);
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denial becomes a CmException; other I/O errors propagate unchanged.
                throw new CmException("CANT_READ_OR_CREATE_FILE", fileName);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        const string USERS_FILE_NAME = "users.conf";
        const string GROUPS_FILE_NAME = "groups.conf";
    }
}
