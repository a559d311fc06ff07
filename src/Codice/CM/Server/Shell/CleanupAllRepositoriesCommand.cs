/*
 * Removes unreachable repositories across every organization on the server. Run checks that
 * organizations are configured, takes all organization ids, and asks the filesystem datalayer for
 * each organization's unreachable repositories. In preview mode it only prints them; otherwise it
 * passes them to CleanupRepositoriesForOrganization, which erases them one at a time. An exception
 * inside the loop skips every remaining organization, and the command ends with result 1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Finds unreachable repositories in every organization and erases them, or only lists them
    /// with "--preview".
    /// </summary>
    internal static class CleanupAllRepositoriesCommand
    {
        internal static void Run(
            Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                Organizations organizations = Organizations.GetIfConfigured();
                // A null result means the server has no organization support, which counts as a
                // failure with result 1, unlike the empty-list case below, which returns 0.
                if (organizations == null)
                {
                    printer.Print("Organizations are not supported by this server");
                    printer.WriteCommandResult(1);
                    return;
                }

                List<uint> ids = organizations.GetAllOrganizationIds();

                // An empty list, or one whose first id is 0, is treated as having no
                // organizations; result 0 is written.
                if (!ContainsOrganizations(ids))
                {
                    printer.Print("There are no organizations on this server");
                    printer.WriteCommandResult(0);
                    return;
                }

                // Substring match, so "--preview" counts anywhere in the text and in any casing.
                bool isPreview = line.ExtraInfo.Contains(
                    "--preview", StringComparison.OrdinalIgnoreCase);

                printer.Print(isPreview ?
                    "Searching unreachable repositories to delete..." :
                    "Cleaning up unreachable repositories...");

                // The loop counter gives a one-based position, so the second of three
                // organizations prints "(2/3)". The catch sits outside the loop, so one failing
                // organization stops all later ones.
                for (int i = 0; i < ids.Count; i++)
                {
                    uint orgId = ids[i];

                    printer.Print(
                        "Searching unreachable repositories for organization " +
                        $"{orgId} ({i + 1}/{ids.Count})...");

                    List<RepId> unreachableReps = Datalayer.
                        Fs().FindUnreachableRepositories(orgId);

                    // An organization with nothing unreachable gets a short message and nothing is
                    // erased for it.
                    if (unreachableReps.Count == 0)
                    {
                        printer.Print("No unreachable repositories");
                        continue;
                    }

                    if (isPreview)
                    {
                        PrintUnreachableRepositories(orgId, unreachableReps, printer);
                        continue;
                    }

                    CleanupRepositoriesForOrganization(orgId, unreachableReps, printer);
                }

                // Result 0 is written only after every organization has been searched and, outside
                // preview, cleaned.
                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                // Only the exception message is printed here, with no stack trace.
                printer.Print("Error: " + ex.Message);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Shared with CleanupRepositoriesCommand, which passes its listed ids here, so the
        /// "unreachable" wording is printed for both. Erasure is sequential; an exception stops the
        /// remaining ids and propagates to the caller.
        /// </summary>
        internal static void CleanupRepositoriesForOrganization(
            uint orgId,
            List<RepId> unreachableReps,
            ProcessChannelPrinter channelPrinter)
        {
            channelPrinter.Print(
                $"{unreachableReps.Count} unreachable repositories found " +
                $"for organization {orgId}");

            for (int j = 0; j < unreachableReps.Count; j++)
            {
                RepId repId = unreachableReps[j];

                channelPrinter.Print(
                    $"Deleting repository {repId} ({j + 1}/{unreachableReps.Count})...");

                // Each id is erased right after its progress line, so the last "Deleting" line
                // printed shows which repository was being erased when an exception stopped the
                // loop.
                Datalayer.Fs().EraseUnreachableRepository(orgId, repId);
            }
        }

        static void PrintUnreachableRepositories(
            uint orgId,
            List<RepId> unreachableReps,
            ProcessChannelPrinter channelPrinter)
        {
            channelPrinter.Print(
                $"{unreachableReps.Count} unreachable repositories found " +
                $"for organization {orgId}:");

            // Ids are listed in the order the datalayer returned them; nothing is erased in this
            // path.
            foreach (RepId repId in unreachableReps)
            {
                channelPrinter.Print($"Rep: {repId}");
            }
        }

        static bool ContainsOrganizations(List<uint> orgIds)
        {
            // Only the first entry is checked, so a list such as [3, 0] passes, and organization 0
            // is then searched like any other.
            return orgIds.Count > 0 && orgIds[0] != 0;
        }
    }
}
