/*
 * Builds every devops file system path from one root folder, which Get picks anew on each call.
 * Subfolder helpers either take that root as an argument or call Get themselves, so both forms
 * give the same result while the root stays the same. File names for bots, plugs, logs, reports
 * and pid files all pass through GetCleanFileName, so one name always yields the same cleaned base
 * for each kind of file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class DevopsStoragePath
    {
        const string APIKEYS_FOLDER = "apikeys";
        const string AVAILABLE_FOLDER = "available";
        const string START_FOLDER = "start";
        const string CONFIG_FOLDER = "config";
        const string DEVOPS_FOLDER = "devops";
        const string DATA_FOLDER = "data";
        const string MERGEBOTS_FOLDER = "mergebots";
        const string PLUGS_FOLDER = "plugs";
        const string PID_FOLDER = "run";

        /// <summary>
        /// A configured cloud setup takes precedence. Otherwise an existing folder next to the
        /// server binaries is kept, and the storage folder is the default.
        /// </summary>
        public static string Get()
        {
            if (Organizations.GetIfConfigured() != null)
                return Path.Combine(ServerConf.Get().GetCloudConfigPath(), DEVOPS_FOLDER);

            // Get checks this folder on each call, so creating or removing it while the server
            // runs changes where later paths point.
            string devopsOldPath = Path.Combine(ServerPath.Get(), DEVOPS_FOLDER);

            if (Directory.Exists(devopsOldPath))
                return devopsOldPath;

            return Path.Combine(
                ServerPath.GetStorageFolder(),
                DEVOPS_FOLDER);
        }

        public static string GetConfigMergebotsAvailableFolder()
        {
            // Same as calling the overload with Get(), so the result follows whichever root Get
            // picks at that moment.
            return GetConfigMergebotsAvailableFolder(Get());
        }

        public static string GetConfigMergebotsAvailableFolder(string devopsStoragePath)
        {
            // Example: root R gives R/config/mergebots/available, joined with the platform's
            // separator.
            return Path.Combine(
                devopsStoragePath,
                CONFIG_FOLDER,
                MERGEBOTS_FOLDER,
                AVAILABLE_FOLDER);
        }

        public static string GetConfigMergebotsStartFolder(string devopsStoragePath)
        {
            return Path.Combine(
                devopsStoragePath,
                CONFIG_FOLDER,
                MERGEBOTS_FOLDER,
                START_FOLDER);
        }

        public static string GetConfigPlugsAvailableFolder()
        {
            return GetConfigPlugsAvailableFolder(Get());
        }

        public static string GetConfigPlugsAvailableFolder(string devopsStoragePath)
        {
            return Path.Combine(
                devopsStoragePath,
                CONFIG_FOLDER,
                PLUGS_FOLDER,
                AVAILABLE_FOLDER);
        }

        public static string GetConfigPlugsStartFolder(string devopsStoragePath)
        {
            return Path.Combine(
                devopsStoragePath,
                CONFIG_FOLDER,
                PLUGS_FOLDER,
                START_FOLDER);
        }

        public static string GetPidFolder(string devopsStoragePath)
        {
            // The pid folder sits directly under the root, beside config rather than inside it.
            return Path.Combine(devopsStoragePath, PID_FOLDER);
        }

        /// <summary>
        /// Merge bot data is split per organization, while config, pid and API key folders are
        /// shared.
        /// </summary>
        public static string GetDataMergebotsFolder(uint orgId)
        {
            // With orgId 0 this is root/data/mergebots; any other id puts an organization folder
            // between the root and data.
            return Path.Combine(
                DevopsOrganizationPath.Get(orgId, Get()),
                DATA_FOLDER,
                MERGEBOTS_FOLDER);
        }

        public static string GetConfigApiKeysFolder()
        {
            // API keys live under config in the shared root, with no organization folder.
            return Path.Combine(
                Get(),
                CONFIG_FOLDER,
                APIKEYS_FOLDER);
        }

        public static string GetMergebotConfigFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            // Example: "My Bot" gives "my-bot.conf", while the plug helper gives
            // "my-bot.plug.conf" for the same name.
            return string.Format("{0}.conf", cleanName);
        }

        public static string GetPlugConfigFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            return string.Format("{0}.plug.conf", cleanName);
        }

        public static string GetLogFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            return string.Format("{0}.control.log", cleanName);
        }

        public static string GetReportFileNameFromName(string name)
        {
            // Report names get no extension, only the cleaned name.
            return GetCleanFileName(name);
        }

        internal static string GetPidFileNameFromName(string name)
        {
            string cleanName = GetCleanFileName(name);
            // Used only inside this assembly; the result is a bare file name, to be joined with
            // the pid folder.
            return string.Format("{0}.pid", cleanName);
        }

        /// <summary>
        /// Trims, lowercases and replaces invalid file name characters and spaces with '-'.
        /// Example: " My Bot " gives "my-bot". Names that differ only in case or in replaced
        /// characters map to the same files.
        /// </summary>
        static string GetCleanFileName(string name)
        {
            // Trimming first drops leading and trailing spaces instead of turning them into '-'.
            string result = name.Trim().ToLowerInvariant();

            // Copied into a list so a space can be added to the platform's set, which differs
            // between operating systems.
            List<char> invalidFileNameChars = new List<char>(
                Path.GetInvalidFileNameChars());

            invalidFileNameChars.Add(' ');

            // Only scans the full replacement loop when at least one character needs it.
            if (result.IndexOfAny(invalidFileNameChars.ToArray()) != -1)
            {
                foreach (char invalidFileNameChar in invalidFileNameChars)
                {
                    // Each Replace handles every occurrence of one character, and consecutive bad
                    // characters each become a dash. Example: "a  b" gives "a--b".
                    result = result.Replace(invalidFileNameChar, '-');
                }
            }

            return result;
        }
    }
}
