/*
 * Builds release-notes text for a release. It reads a configured attribute from each integrated
 * branch, parses each value, and formats the surviving entries together with the release name and
 * current local time. GetReleaseNotes is the entry point, and branches are processed one after
 * another.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;

using HalBot.Configuration;

using static HalBot.Configuration.HalBotConfiguration.PlasticSCM;

namespace HalBot.ReleaseNotes
{
    internal static class CompileReleaseNotes
    {
        internal static async Task<string> GetReleaseNotes(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            List<string> integratedBranchesSinceLastPublished,
            string currentRelease,
            ReleaseNotesConfig releaseNotesConfig)
        {
            var releaseNotes = await GetReleaseNotesForBranches(
                repoApi,
                repository,
                integratedBranchesSinceLastPublished,
                releaseNotesConfig);

            // DateTime.Now is local time, so the stamped date depends on the host's time zone.
            return WriteReleaseNotes.Write(
                currentRelease, DateTime.Now, releaseNotes);
        }

        static async Task<List<ReleaseNotes>> GetReleaseNotesForBranches(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            List<string> integratedBranchesSinceLastPublished,
            ReleaseNotesConfig releaseNotesConfig)
        {
            List<ReleaseNotes> releaseNotes = new List<ReleaseNotes>();

            // Each branch is awaited in turn, so entries keep the input list's order, and an
            // exception from any fetch ends the whole compilation.
            foreach (string branch in integratedBranchesSinceLastPublished)
            {
                ReleaseNotes releaseNote = await GetReleaseNotesForBranch(
                    repoApi, repository, branch, releaseNotesConfig);
                // Null parse results are skipped, so the writer gets only non-null entries; with
                // no branches, or all null, it gets an empty list.
                if (releaseNote != null)
                    releaseNotes.Add(releaseNote);
            }

            return releaseNotes;
        }

        static async Task<ReleaseNotes> GetReleaseNotesForBranch(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string fullBranchName,
            ReleaseNotesConfig releaseNotesConfig)
        {
            // The attribute name comes from configuration, and the raw value goes to the parser
            // unchanged.
            string encodedReleaseNotes = await repoApi.GetBranchAttributeValue(
                repository, fullBranchName, releaseNotesConfig.ReleaseNotesAttrName);

            return ParseReleaseNotes.Parse(encodedReleaseNotes, releaseNotesConfig);
        }
    }
}
