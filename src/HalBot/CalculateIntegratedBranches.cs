/*
 * Finds the branches integrated into a given branch since a label, with the label chosen either as
 * the last published one in the repository or as the latest one in the branch that matches the
 * label prefix. Both entry points look up the label through the repository API and pass it to a
 * shared helper, which asks for branches integrated since that label's date. When no label is
 * found, the result has no label name and an empty list, so IsEmpty reports true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using log4net;

using Codice.CM.Server.Devops;

using HalBot.Configuration;

namespace HalBot
{

    internal class IntegratedBranches
    {
        internal Result Plastic;

        internal bool IsEmpty()
        {
            // True both when no result was set and when the lookup found no branches, so callers
            // can check this instead of testing Plastic for null.
            return (Plastic == null || Plastic.IntegratedBranches.Count == 0);
        }

        internal class Result
        {
            internal string LastLabel;
            /// <summary>
            /// Starts as an empty list so that a result returned without a label still has a list
            /// to count.
            /// </summary>
            internal List<string> IntegratedBranches = new List<string>();
        }
    }

    internal static class CalculateIntegratedBranches
    {
        internal static async Task<IntegratedBranches> SinceLastLabelPublished(
            IRepositoryOperationsForMergebot repoApi,
            string branch,
            string repository,
            HalBotConfiguration.PlasticSCM plasticConfig)
        {
            // The branch is not passed here, so the label search covers the whole repository and
            // matches the configured publish attribute and value.
            Label lastLabel = await repoApi.FindLastPublishedLabel(
                                    repository,
                                    plasticConfig.LabelPrefixes.PlasticLabelPrefix,
                                    plasticConfig.PublishAttrConfig.PublishAttrName,
                                    plasticConfig.PublishAttrConfig.PublishedValue);

            return new IntegratedBranches
            {
                Plastic = await GetIntegratedBranchesSinceLabel(repoApi, repository, branch, lastLabel)
            };
        }

        internal static async Task<IntegratedBranches> SinceLastLabelAnyStatus(
            IRepositoryOperationsForMergebot repoApi,
            string branch,
            string repository,
            HalBotConfiguration.PlasticSCM plasticConfig)
        {
            Label lastLabel = await repoApi.FindLastLabelInBranch(
                                    repository,
                                    branch,
                                    plasticConfig.LabelPrefixes.PlasticLabelPrefix);

            return new IntegratedBranches
            {
                Plastic = await GetIntegratedBranchesSinceLabel(repoApi, repository, branch, lastLabel)
            };
        }

        async static Task<IntegratedBranches.Result> GetIntegratedBranchesSinceLabel(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branchName,
            Label label)
        {
            IntegratedBranches.Result result = new IntegratedBranches.Result();

            // Without a label there is no date to search from, so LastLabel stays null and the
            // list stays empty.
            if (label == null)
                return result;

            result.LastLabel = label.Name;

            // The label's date is the cutoff for the search, not the label itself.
            result.IntegratedBranches = await repoApi.FindIntegratedBranchesFromDate(
                                            repository, branchName, label.Date);
            return result;
        }
    }
}
