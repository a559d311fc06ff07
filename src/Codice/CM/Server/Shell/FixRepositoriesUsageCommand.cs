
/*
 * Goes through each organization id the server reports, lists that organization's accessible
 * repository ids, and has the repository-deletion code remove usage records for repositories
 * missing from that list, or only report them when the argument is --preview. The affected
 * repository ids are printed tab-indented under each organization. An exception from any
 * organization stops the loop, leaves the earlier organizations already processed, and ends with
 * result 1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    internal static class FixRepositoriesUsageCommand
    {
        internal static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                Organizations orgs = Organizations.GetIfConfigured();

                if (orgs == null)
                {
                    channelPrinter.Print("Organizations are not supported by this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                List<uint> orgIds = orgs.GetAllOrganizationIds();

                if (!ContainsOrganizations(orgIds))
                {
                    channelPrinter.Print("There are no organizations on this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                // Preview is on only when the whole trimmed argument equals --preview, ignoring
                // case; any other text, including extra tokens, runs the deleting pass.
                bool isPreview = line.ExtraInfo.Trim().Equals("--preview", StringComparison.OrdinalIgnoreCase);

                channelPrinter.Print (isPreview
                    ? "Searching unreferenced repository usage data... ('--preview' flag set)"
                    : "Deleting unreferenced repository usage data...");

                for (int i = 0; i < orgIds.Count; i++)
                {
                    uint orgId = orgIds[i];
                    channelPrinter.Print(
                        "Searching accessible repositories for organization {0} ({1}/{2})...", orgId, i + 1, orgIds.Count);

                    List<Codice.CM.Common.RepId> repIds = Datalayer.Fs().GetAllRepositoryIds(orgId, null);
                    channelPrinter.Print(
                        "Found {0} accessible repositories. Checking organization repository usage...", repIds.Count);

                    // Returns the affected repository ids; a null result is handled like an empty
                    // list.
                    List<Codice.CM.Common.RepId> brokenRepIds =
                        DatalayerFs.ReposDeletion.EraseRepository.RemoveUsageNotInList(orgId, repIds, isPreview);

                    if (brokenRepIds == null || brokenRepIds.Count == 0)
                    {
                        channelPrinter.Print("Did not found broken organization repository usage for organization {0}", orgId);
                        continue;
                    }

                    // Without preview the text reads "Found and fixed 2 broken ..."; with preview
                    // it reads "Found 2 broken ...".
                    channelPrinter.Print("Found {0}{1} broken organization repository usages:", isPreview ? string.Empty : "and fixed ", brokenRepIds.Count);
                    brokenRepIds.ForEach(repId => channelPrinter.Print("\t{0}", repId));
                }

                channelPrinter.Print("Finished!");
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Only the first id is checked: an empty list, or one that starts with 0, counts as having
        /// no organizations, so [0, 5] is rejected while [5, 0] is accepted.
        /// </summary>
        static bool ContainsOrganizations(List<uint> orgIds)
        {
            return orgIds.Count > 0 && orgIds[0] != 0;
        }
    }
}
