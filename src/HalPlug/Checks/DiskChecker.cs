/*
 * Before a job, verifies that the folders named by the server's AUX_WORK_FOLDER and
 * RELEASE_RESULT_BACKUP_BASE_PATH settings have at least the configured free megabytes. For each
 * folder it asks the hal server for a drive#size line and parses it with FreeDriveSpaceInfo. Each
 * pass or failure is recorded as an incident.
 */
using System;

using HalPlug.Actions.Commands;
using HalPlug.Plans;

namespace HalPlug.Checks
{
    /// <summary>
    /// Checks free disk space before starting a job.
    /// </summary>
    internal static class DiskChecker
    {
        internal static bool CheckFreeSpace(
            Incidents incidents, Config config)
        {
            string path = HalCommands.GetServerConfigValue(
                config.HalClientExe, config.HalServer, "global", "AUX_WORK_FOLDER");
            // A missing aux folder setting passes the whole check, so the release folder is not
            // checked either.
            if (string.IsNullOrEmpty(path))
                return true;

            string freeDiskSizeInfoOutput = HalCommands.GetFreeSizeInfo(
                config.HalClientExe, config.HalServer, path);

            FreeDriveSpaceInfo info = FreeDriveSpaceInfo.Parse(freeDiskSizeInfoOutput);

            if (info == null)
            {
                incidents.AddCheckConnIncident(
                    Phase.CheckFreeSpaceAuxFolder, false,
                    string.Format("Unable to calculate free disk size for folder [{0}]",
                        path));
                return false;
            }

            if (!CheckRequiredSize(
                    Phase.CheckFreeSpaceAuxFolder, path, incidents,
                    info.FreeSizeMB,
                    config.MinFreeSpaceRequiredAuxFolderMegaBytes))
                return false;

            path = HalCommands.GetServerConfigValue(
                config.HalClientExe,
                config.HalServer,
                "localpath",
                "RELEASE_RESULT_BACKUP_BASE_PATH");
            // A missing release folder setting passes, since the aux folder has already been
            // checked.
            if (string.IsNullOrEmpty(path))
                return true;

            string freeSizeReleaseFolderOutput = HalCommands.GetFreeSizeInfo(
                config.HalClientExe, config.HalServer, path);

            FreeDriveSpaceInfo infoReleaseFolder = FreeDriveSpaceInfo.Parse(freeSizeReleaseFolderOutput);

            if (infoReleaseFolder == null)
            {
                incidents.AddCheckConnIncident(
                    Phase.CheckFreeSpaceReleasesFolder, false,
                    string.Format("Unable to calculate free disk size for folder [{0}]",
                        path));
                return false;
            }

            // When both folders report the same drive name, the release check reuses the free size
            // measured for the aux folder, so both checks compare against one figure.
            if (infoReleaseFolder.DriveName == info.DriveName)
                infoReleaseFolder.FreeSizeMB = info.FreeSizeMB;

            return CheckRequiredSize(
                Phase.CheckFreeSpaceReleasesFolder, path, incidents,
                infoReleaseFolder.FreeSizeMB,
                config.MinFreeSpaceRequiredServerReleaseFolderMegaBytes);
        }

        static bool CheckRequiredSize(
            Phase phase,
            string pathChecked,
            Incidents incidents,
            long freeSpaceMB,
            int minRequiredSizeMB)
        {
            // The minimum is inclusive: 500 MB free passes a 500 MB requirement. 499 MB fails,
            // with a message naming the path and both sizes.
            if (freeSpaceMB >= minRequiredSizeMB)
            {
                incidents.AddCheckConnIncident(phase, true);
                return true;
            }

            incidents.AddCheckConnIncident(
                phase, false,
                string.Format("Directory [{0}] -> Min size required:[{1}] MB, available:[{2}] MB",
                    pathChecked, minRequiredSizeMB, freeSpaceMB));
            return false;
        }

        class FreeDriveSpaceInfo
        {
            public string DriveName;
            public long FreeSizeMB;

            /// <summary>
            /// Expects one '#' splitting a non-empty drive name from a whole number. "D#100" gives
            /// drive D and 100, while "#100", "D#", "D#1#2" or "D#abc" give null, which the caller
            /// reports as an unreadable free size.
            /// </summary>
            internal static FreeDriveSpaceInfo Parse(string output)
            {
                // Sample: D#3371551745
                if (string.IsNullOrEmpty(output))
                    return null;

                if (output.IndexOf("#") == -1)
                    return null;

                char[] separator = new char[] { '#' };
                string[] parts = output.Split(separator, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length != 2)
                    return null;

                long freeSpaceMB = -1;
                if (!long.TryParse(parts[1], out freeSpaceMB))
                    return null;

                FreeDriveSpaceInfo info = new FreeDriveSpaceInfo();
                info.DriveName = parts[0];
                info.FreeSizeMB = freeSpaceMB;
                return info;
            }
        }
    }
}
