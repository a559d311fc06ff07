/*
 * Decides whether a branch should be hidden after its merge, for one organization and repository.
 * It reads the organization's hide-branch settings and uses the default when there are no
 * repository rules. Otherwise it checks the rules against the repository's name.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Settings
{
    public static class CheckHideBranchAfterMergeSettings
    {
        public static bool ShouldHideBranchFor(
            uint orgId,
            RepId repId,
            IRepositoryQuery repositoryQuery,
            OrganizationSettings.MergeRequestSettings mergeRequestSettings)
        {
            // A missing merge-request section or hide setting turns hiding off by returning false.
            if (mergeRequestSettings == null ||
                mergeRequestSettings.HideBranchAfterMerge == null)
            {
                return false;
            }

            OrganizationSettings.MergeRequestSettings.HideBranchAfterMergeSettings
                hideBranchAfterMerge = mergeRequestSettings.HideBranchAfterMerge;

            if (hideBranchAfterMerge.Repositories == null ||
                hideBranchAfterMerge.Repositories.Count == 0)
            {
                return hideBranchAfterMerge.DefaultValue;
            }

            // The repository lookup only runs when there are rules to match, so settings without
            // rules never query it.
            RepositoryInfo repositoryInfo =
                repositoryQuery.GetRepositoryInfo(orgId, repId);

            foreach (OrganizationSettings.MergeRequestSettings.
                HideBranchAfterMergeSettings.RepositoryEntry repositoryEntry
                     in hideBranchAfterMerge.Repositories)
            {
                if (string.IsNullOrEmpty(repositoryEntry.RepositoryPattern))
                {
                    continue;
                }

                // Entries are tried in list order and the first match decides, so earlier entries
                // take precedence over later ones.
                if (RepositoryPatternMatch.NameMatchesPattern(
                    repositoryInfo.Name, repositoryEntry.RepositoryPattern))
                {
                    return repositoryEntry.Value;
                }
            }

            // Reached when no entry with a non-empty pattern matches the repository name.
            return hideBranchAfterMerge.DefaultValue;
        }
    }
}
