/*
 * Provides the shared driver for versioned file upgrades. IsNeeded reports whether a file's
 * version is below the expected one and whether some registered step starts exactly there. Upgrade
 * walks the step list once in order, applying each step that starts at the running version and
 * does not go past the requested target, and then advances the running version. ApplyUpgrade runs
 * one step against a fresh temporary path; on failure it logs the error, deletes the temporary
 * file, raises a critical alert and throws a new exception that replaces the original.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server;
using Codice.LogWrapper;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeFile
    {
        public interface IUpgradeVersion
        {
            short BaseVersion { get; }
            short TargetVersion { get; }

            void UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                Codice.CM.Server.IActiveAlertTopic metadataAlertTopic);
        }

        /// <summary>
        /// For example, versionToCheck 2, expectedVersion 3 and a registered 2→3 step give true;
        /// versionToCheck 1 with only a 2→3 step gives false.
        /// </summary>
        internal static bool IsNeeded(
            short versionToCheck,
            short expectedVersion,
            IList<IUpgradeVersion> upgrades)
        {
            if (versionToCheck >= expectedVersion)
                return false;

            if (upgrades == null || upgrades.Count == 0)
                return false;

            foreach (IUpgradeVersion upgradeVersion in upgrades)
            {
                if (upgradeVersion.BaseVersion == versionToCheck)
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
            // The list is visited once, so chaining depends on its order: base 1 and target 3 with
            // steps [1→2, 2→3] applies both, while [2→3, 1→2] applies only 1→2.
            foreach (IUpgradeVersion upgradeVersion in upgrades)
            {
                if (upgradeVersion.BaseVersion != baseVersion)
                    continue;

                // Skips any step that would overshoot the requested target version.
                if (upgradeVersion.TargetVersion > targetVersion)
                    continue;

                ApplyUpgrade(filePath, upgradeVersion, metadataAlertTopic);

                // Advancing the running version lets a later step in the list continue from where
                // this one ended.
                baseVersion = upgradeVersion.TargetVersion;
            }
        }

        private static void ApplyUpgrade(
            string filePath,
            IUpgradeVersion upgrade,
            IActiveAlertTopic metadataAlertTopic)
        {
            mLog.DebugFormat(
                "Upgrading from version {0} to version " +
                "{1} file '{2}'.",
                upgrade.BaseVersion,
                upgrade.TargetVersion,
                filePath);

            // The temporary path is the file path plus ".upgrade.tmp"; a leftover from an earlier
            // run is deleted so the step starts without one.
            string upgradeTmpPath = filePath + UPGRADE_TMP_SUFFIX;

            if (System.IO.File.Exists(upgradeTmpPath))
                System.IO.File.Delete(upgradeTmpPath);

            try
            {
                upgrade.UpgradeContent(filePath, upgradeTmpPath, metadataAlertTopic);

                mLog.DebugFormat(
                    "Upgraded from version {0} to version " +
                    "{1} file '{2}'.",
                    upgrade.BaseVersion,
                    upgrade.TargetVersion,
                    filePath);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat(
                    "Upgrade from version {0} to version {1} failed for '{2}' " +
                    "due to: {3}{4}{5}",
                    upgrade.BaseVersion,
                    upgrade.TargetVersion,
                    filePath,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                // The temporary file is cleaned up before the alert and throw, and any failure
                // during cleanup is handled inside the helper so it cannot hide the original
                // error.
                TryDeleteUpgradeTmpFile(upgradeTmpPath, metadataAlertTopic);

                metadataAlertTopic.Critical("Jet file '{0}' cannot be upgrade from version {1} to {2}. Error: {3}",
                    filePath,
                    upgrade.BaseVersion,
                    upgrade.TargetVersion,
                    ex.Message);

                // The original exception is not attached here; its message and stack trace appear
                // only in the log and in the alert above.
                throw new Exception(string.Format(
                    "The content of '{0}' is out of date and cannot be upgraded."
                    + " Please contact support@vendor.example for assistance.",
                    filePath));
            }
        }

        /// <summary>
        /// Cleanup is best-effort: a delete error is swallowed and reported only if the file is
        /// still there afterwards.
        /// </summary>
        private static void TryDeleteUpgradeTmpFile(
            string tmpPath,
            Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
        {
            try
            {
                if (System.IO.File.Exists(tmpPath))
                    System.IO.File.Delete(tmpPath);
            }
            catch (Exception ex)
            {
                // If the file is gone despite the exception, there is nothing to report.
                if (!System.IO.File.Exists(tmpPath))
                    return;

                mLog.InfoFormat(
                    "Tmp upgrade file '{0}' cannot be deleted because of error '{1}'",
                    tmpPath, ex.Message);

                metadataAlertTopic.Warning("Tmp upgrade file '{0}' cannot be deleted. Error: {1}",
                    tmpPath, ex.Message);
            }
        }

        const string UPGRADE_TMP_SUFFIX = ".upgrade.tmp";

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
