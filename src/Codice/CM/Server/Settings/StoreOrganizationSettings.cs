/*
 * Keeps per-organization settings in a config file under a base directory. Each public operation
 * takes a lock keyed by the organization id and releases it in a finally block. Read and Save hand
 * parsing and writing to OrganizationSettingsFile. UpdateRepositoryName reads, edits and writes
 * back while holding the lock once, so holders of the same lock cannot interleave. Id 0 maps to a
 * file directly in the base directory, and other ids map to a per-organization path.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Settings
{
    public class StoreOrganizationSettings
    {
        private readonly string mBaseDirectory;
		private readonly ILockPerOrganization mStoreLock;

        private const string SETTINGS_CONFIG_FILE = "settings.conf";

		public StoreOrganizationSettings(
			string baseDirectory,
			ILockPerOrganization storeLock)
        {
            mBaseDirectory = baseDirectory;
			mStoreLock = storeLock;
        }

		public OrganizationSettings Read(uint orgId)
        {
			// The path is resolved before the lock is taken, so only file access happens while it
			// is held.
			string file = GetOrganizationConfigFile(orgId);

			mStoreLock.Acquire(orgId);
			try
			{
				return OrganizationSettingsFile.Read(file);
			}
			finally
			{
				mStoreLock.Release(orgId);
			}
		}

		public void Save(uint orgId, OrganizationSettings settings)
		{
            string file = GetOrganizationConfigFile(orgId);

			mStoreLock.Acquire(orgId);
			try
			{
				OrganizationSettingsFile.Write(settings, file);
			}
			finally
			{
				mStoreLock.Release(orgId);
			}
		}

		public void UpdateRepositoryName(
			uint orgId,
			string oldRepName,
			string newRepName)
		{
            string file = GetOrganizationConfigFile(orgId);

			mStoreLock.Acquire(orgId);
			try
			{
				OrganizationSettings settings = OrganizationSettingsFile.Read(file);

				// Without these sections there are no repository patterns to rename, so the file
				// is left untouched; the return still passes through the finally that releases the
				// lock.
				if (settings.MergeRequest == null ||
					settings.MergeRequest.HideBranchAfterMerge == null)
					return;

				if (settings.MergeRequest.HideBranchAfterMerge.Repositories == null ||
					settings.MergeRequest.HideBranchAfterMerge.Repositories.Count == 0)
					return;

				bool anyChange = false;

				foreach (OrganizationSettings.MergeRequestSettings.HideBranchAfterMergeSettings.RepositoryEntry repo in
						 settings.MergeRequest.HideBranchAfterMerge.Repositories)
				{
					if (string.IsNullOrEmpty(repo.RepositoryPattern))
						continue;

					// A cheap case-insensitive substring test skips patterns that cannot mention
					// the old name before the stricter replacement is tried.
					if (!repo.RepositoryPattern.Contains(
							oldRepName,
							StringComparison.OrdinalIgnoreCase))
						continue;

					// A pattern that TryReplaceRepositoryName declines to rewrite keeps its old
					// value.
					if (!RepositoryPatternMatch.TryReplaceRepositoryName(
							repo.RepositoryPattern,
							oldRepName,
							newRepName,
							out string newRepositoryPattern))
						continue;

					anyChange = true;
					repo.RepositoryPattern = newRepositoryPattern;
				}

				// The file is rewritten only when at least one pattern changed.
				if (!anyChange)
					return;

				OrganizationSettingsFile.Write(settings, file);
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so a failed settings update never makes the
				// caller's rename fail.
				ILog log = LogManager.GetLogger("StoreOrganizationSettings");
				log.ErrorFormat(
					"Failed to update the repository name from '{0}' to '{1}' on the organization settings of the organization {2} due to error: {3}{4}{5}",
					oldRepName, newRepName, orgId, ex.Message,
					Environment.NewLine, ex.StackTrace);
			}
			finally
			{
				mStoreLock.Release(orgId);
			}
		}

        /// <summary>
        /// With no organizations configured, this removes the single root settings file; otherwise
        /// it recursively removes every org_* subdirectory.
        /// </summary>
        internal void ClearForTesting()
        {
            if (!Directory.Exists(mBaseDirectory))
                return;

            if (Organizations.GetIfConfigured() == null)
            {
                File.Delete(Path.Combine(mBaseDirectory, SETTINGS_CONFIG_FILE));
                return;
            }

            foreach (string dir in Directory.GetDirectories(mBaseDirectory, "org_*"))
            {
                Directory.Delete(dir, true);
            }
        }

        private string GetOrganizationConfigFile(uint orgId)
        {
			// For example, orgId 0 gives baseDirectory/settings.conf, while any other id is
			// resolved through CloudConfigFolder.
			if (orgId == 0)
				return Path.Combine(mBaseDirectory, SETTINGS_CONFIG_FILE);

			return Codice.CM.Server.Cloud.CloudConfigFolder.
				GetOrganizationFilePathFromBasePath(
					mBaseDirectory, orgId, SETTINGS_CONFIG_FILE);
		}
    }
}
