/*
 * Finds a label in a repository and lists the branches integrated into a given branch since that
 * label's date, returning them as an IntegratedBranches whose Plastic part is filled. The two
 * entry points differ only in how they choose the label, and both share
 * GetIntegratedBranchesSinceLabel for the lookup by date.
 */
using System.Threading.Tasks;

using HalBot.Configuration;

using Codice.CM.Server.Devops;

namespace HalBot
{
    internal static class CalculateIntegratedBranches
    {
        internal static async Task<IntegratedBranches> SinceLastLabelPublished(
            IRepositoryOperationsForMergebot repoApi,
            string branch,
            string repository,
            HalBotConfiguration.PlasticSCM plasticConfig)
        {
            // This search covers the whole repository and is filtered by the configured label
            // prefix and by the publish attribute name and its published value; the branch is not
            // passed here.
            Codice.CM.Server.Devops.Label lastPlasticBranch = await repoApi.FindLastPublishedLabel(
                repository,
                plasticConfig.LabelPrefixes.PlasticLabelPrefix,
                plasticConfig.PublishAttrConfig.PublishAttrName,
                plasticConfig.PublishAttrConfig.PublishedValue);

            return new IntegratedBranches
            {
                Plastic = await GetIntegratedBranchesSinceLabel(
                    repoApi,
                    repository,
                    branch,
                    lastPlasticBranch)
            };
        }

        internal static async Task<IntegratedBranches> SinceLastLabelAnyStatus(
            IRepositoryOperationsForMergebot repoApi,
            string branch,
            string repository,
            HalBotConfiguration.PlasticSCM plasticConfig)
        {
            // This search is limited to the given branch and the prefix, with no publish attribute
            // check.
            Codice.CM.Server.Devops.Label lastPlasticBranch = await repoApi.FindLastLabelInBranch(
                repository, branch, plasticConfig.LabelPrefixes.PlasticLabelPrefix);

            return new IntegratedBranches
            {
                Plastic = await GetIntegratedBranchesSinceLabel(
                    repoApi,
                    repository,
                    branch,
                    lastPlasticBranch)
            };
        }

        static async Task<IntegratedBranches.Result> GetIntegratedBranchesSinceLabel(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branchName,
            Codice.CM.Server.Devops.Label label)
        {
            IntegratedBranches.Result result = new IntegratedBranches.Result();

            // Without a label, the Result keeps an empty list and a null LastLabel, so
            // IntegratedBranches.IsEmpty reports true.
            if (label == null)
                return result;

            result.LastLabel = label.Name;
            // The label's date is the starting point for finding integrated branches.
            result.IntegratedBranches = await repoApi.FindIntegratedBranchesFromDate(
                repository, branchName, label.Date);

            return result;
        }
    }
}
