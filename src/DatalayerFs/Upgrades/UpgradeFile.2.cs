/*
 * Runs a chain of file format upgrades, each described by an IUpgradeVersion that names the
 * version it reads and the version it writes. IsNeeded decides whether a file at a given version
 * has a step to start from. Upgrade walks the registered steps once, in order, and applies each
 * step whose base matches the file's current version. Each step converts into a temporary file
 * next to the original. On failure the temporary file is removed, a critical alert is raised and a
 * generic exception replaces the original one.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeFile
    {
        public interface IUpgradeVersion
        {
            short BaseVersion
            { get; }

            short TargetVersion
            { get; }

            void UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic);
        }

        internal static bool IsNeeded(
            short versionToCheck,
            short expectedVersion,
            IList<IUpgradeVersion> upgrades)
        {
            // For example, a file at version 2 with expected version 4 and steps 1 to 2, 2 to 3
            // and 3 to 4 needs an upgrade, because one step starts at 2. The same file would get
            // false if no step started at 2.
            if (versionToCheck >= expectedVersion)
                return false;

            if (upgrades == null || upgrades.Count == 0)
                return false;

            foreach (IUpgradeVersion upgrade in upgrades) {
                if (upgrade.BaseVersion == versionToCheck)
                    return true;
            }

            return false;
        }

        internal static void Upgrade(
            string filePath,
            short baseVersion,
            short targetVersion,
            IList<IUpgradeVersion> upgrades,
            IActiveAlertTopic metadataAlertTopic)
        {
            // This is a single pass, so the list must be ordered by base version. With steps 1 to
            // 2, 2 to 3 and 3 to 4 and a target of 3, a version 1 file gets two steps, since the 3
            // to 4 step exceeds the target. If 2 to 3 were listed before 1 to 2, only 1 to 2 would
            // run.
            foreach (IUpgradeVersion upgrade in upgrades) {
                if (upgrade.BaseVersion == baseVersion &&
                    upgrade.TargetVersion <= targetVersion) {

                    ApplyUpgrade(filePath, upgrade, metadataAlertTopic);
                    baseVersion = upgrade.TargetVersion;
                }
            }
        }

        static void ApplyUpgrade(
            string filePath,
            IUpgradeVersion upgrade,
            IActiveAlertTopic metadataAlertTopic)
        {
            mLog.DebugFormat("Upgrading from version {0} to version {1} file '{2}'.",
                upgrade.BaseVersion, upgrade.TargetVersion, filePath);

            // A stale temporary file from an interrupted run is removed so the step starts clean.
            string tmpPath = filePath + ".upgrade.tmp";
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);

            try
            {
                upgrade.UpgradeContent(filePath, tmpPath, metadataAlertTopic);

                mLog.DebugFormat(
                    "Upgraded from version {0} to version {1} file '{2}'.",
                    upgrade.BaseVersion, upgrade.TargetVersion, filePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Upgrade from version {0} to version {1} failed for '{2}' due to: {3}{4}{5}",
                    upgrade.BaseVersion, upgrade.TargetVersion, filePath,
                    ex.Message, Environment.NewLine, ex.StackTrace);

                // This cleanup never throws, so the alert and the replacement exception below
                // always follow.
                TryDeleteUpgradeTmpFile(tmpPath, metadataAlertTopic);

                metadataAlertTopic.Critical(
                    "Jet file '{0}' cannot be upgrade from version {1} to {2}. Error: {3}",
                    filePath, upgrade.BaseVersion, upgrade.TargetVersion, ex.Message);

                // The original exception is not kept as the inner exception. Its message and stack
                // trace reach only the log and the alert.
                throw new Exception(
                    string.Format("The content of '{0}' is out of date and cannot be upgraded. "
                    + "Please contact support@scm-vendor.example for assistance.", filePath));
            }
        }

        static void TryDeleteUpgradeTmpFile(string tmpPath, IActiveAlertTopic metadataAlertTopic)
        {
            try
            {
                if (File.Exists(tmpPath))
                    File.Delete(tmpPath);
            }
            catch (Exception ex)
            {
                // If the file is gone despite the error, nothing is reported. Otherwise the
                // failure is logged and alerted but not rethrown.
                if (!File.Exists(tmpPath))
                    return;

                mLog.InfoFormat(
                    "Tmp upgrade file '{0}' cannot be deleted because of error '{1}'",
                    tmpPath, ex.Message);
                metadataAlertTopic.Warning(
                        "Tmp upgrade file '{0}' cannot be deleted. Error: {1}",
                        tmpPath,
                        ex.Message);
            }
        }

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
