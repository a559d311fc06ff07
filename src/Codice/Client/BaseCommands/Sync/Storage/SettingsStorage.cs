/*
 * Reads and writes the small text files that hold sync settings in a storage folder.
 * {type}.repository.conf holds only the repository URL, and {type}.{branchId}.branch.conf holds
 * url|rootPath|lastSyncedCset|lastForeignCset. The p4 multibranch settings use the p4 repository
 * file as url|mainBranchFolder|branchesFolder, and p4.last.conf holds the last pulled changelist
 * number. Readers return null, or 0 for the changelist, when the file is absent, and writers
 * replace the whole file.
 */
using System;
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class SettingsStorage
    {
        internal static SyncSettings GetRepositorySettings(string storagePath, string type)
        {
            string repConfigPath = Path.Combine(storagePath,
                string.Format(REPO_SETTINGS_FILE, type));

            if (!File.Exists(repConfigPath))
                return null;

            // The whole file content is handed to SyncSettings unchanged.
            string content = File.ReadAllText(repConfigPath);

            SyncSettings result = new SyncSettings(content);
            result.Type = type;
            return result;
        }

        internal static SyncSettings GetBranchSettings(
            string storagePath,
            long branchId,
            string type)
        {
            string brConfigPath = Path.Combine(storagePath,
                string.Format(BRANCH_SETTINGS_FILE, type, branchId));

            if (!File.Exists(brConfigPath))
                return null;

            string content = File.ReadAllText(brConfigPath);

            return ParseBranchSettings(type, content);
        }

        /// <summary>
        /// Reads the same path GetRepositorySettings uses for type p4, but splits it on '|'. An
        /// empty file gives null, and fewer than three fields throw IndexOutOfRangeException.
        /// </summary>
        internal static SyncSettings GetP4MultibranchSettings(string storagePath)
        {
            string repConfigPath = Path.Combine(storagePath,
                string.Format(REPO_SETTINGS_FILE, "p4"));

            if (!File.Exists(repConfigPath))
                return null;

            string content = File.ReadAllText(repConfigPath);

            if (string.IsNullOrEmpty(content))
                return null;

            string[] entries = content.Split('|');

            SyncSettings result = new SyncSettings(entries[0]);
            result.Type = "p4multibranch";
            result.P4MainBranchFolder = entries[1];
            result.P4BranchesFolder = entries[2];
            return result;
        }

        /// <summary>
        /// Returns 0 both when the file is missing and when its text is not an int.
        /// </summary>
        internal static int GetP4MultibranchLastPulledChangelist(string storagePath)
        {
            string lastPulledCset = Path.Combine(storagePath, P4_LAST_PULLED_FILE);
            if (!File.Exists(lastPulledCset))
                return 0;

            if (!int.TryParse(File.ReadAllText(lastPulledCset), out int lastPulledChangelist))
                return 0;

            return lastPulledChangelist;
        }

        /// <summary>
        /// Stores only the repository URL, overwriting any earlier file for this type.
        /// </summary>
        internal static void SaveRepositorySettings(string storagePath, SyncSettings settings)
        {
            string repConfigPath = Path.Combine(storagePath,
                string.Format(REPO_SETTINGS_FILE, settings.Type));

            string content = settings.Repository.Url;
            File.WriteAllText(repConfigPath, content);
        }

        internal static void SaveBranchSettings(
            string storagePath, long branchId, SyncSettings settings)
        {
            string brConfigPath = Path.Combine(storagePath,
                string.Format(BRANCH_SETTINGS_FILE, settings.Type, branchId));

            // Field order must match ParseBranchSettings, which reads the fields back by position.
            string content = string.Format(BRANCH_FORMAT,
                settings.Repository.Url, settings.RootPath, settings.LastSyncedCset, settings.LastForeignCset);

            File.WriteAllText(brConfigPath, content);
        }

        internal static void SaveP4MultibranchSettings(
            string storagePath, string url, string mainBranchFolder, string branchesFolder)
        {
            string repConfigPath = Path.Combine(storagePath,
                string.Format(REPO_SETTINGS_FILE, "p4"));

            // Joins the values in the order GetP4MultibranchSettings reads them back.
            string content = string.Join("|", new string[]
            {
                url, mainBranchFolder, branchesFolder
            });

            File.WriteAllText(repConfigPath, content);
        }

        internal static void SaveP4MultibranchLastPulledChangelist(string storagePath, int changelistId)
        {
            string lastPulledCset = Path.Combine(storagePath, P4_LAST_PULLED_FILE);

            File.WriteAllText(lastPulledCset,
                changelistId.ToString());
        }

        /// <summary>
        /// Reads fields by position; for example, url|src|G|42 with a valid Guid as G gives
        /// RootPath src and LastForeignCset 42. A bad Guid or int throws FormatException, and fewer
        /// than four fields throw IndexOutOfRangeException.
        /// </summary>
        internal static SyncSettings ParseBranchSettings(string type, string content)
        {
            string[] entries = content.Split('|');

            SyncSettings result = new SyncSettings(entries[0]);
            result.RootPath = entries[1];
            result.LastSyncedCset = new Guid(entries[2]);
            result.LastForeignCset = int.Parse(entries[3]);
            result.Type = type;
            return result;
        }

        const string P4_LAST_PULLED_FILE = "p4.last.conf";
        const string REPO_SETTINGS_FILE = "{0}.repository.conf";
        const string BRANCH_SETTINGS_FILE = "{0}.{1}.branch.conf";
        const string BRANCH_FORMAT = "{0}|{1}|{2}|{3}";
    }
}
