/*
 * Runs a shell command that takes the organization ids returned by the data layer's
 * unreachable-organization search, drops any named with --skip, and then either prints the
 * remaining ids (--preview) or erases them one by one. Run checks in a fixed order: organization
 * support, then the arguments, then the search, so a bad argument string is reported before any
 * data layer query runs. Each early return and the catch write one command result: 1 for an
 * unsupported server, bad arguments or an exception, and 0 otherwise.
 */
using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Shell
{
    internal static class CleanupOrganizationsCommand
    {
        internal static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                Organizations organizations = Organizations.GetIfConfigured();

                if (organizations == null)
                {
                    channelPrinter.Print("Organizations are not supported by this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                Settings settings = ParseArguments(line.ExtraInfo);

                if (settings == null)
                {
                    channelPrinter.Print("Wrong arguments");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                channelPrinter.Print("Searching unreachable organizations to delete...");

                List<uint> orgIdsToDelete = Codice.CM.Data.Datalayer.Fs().FindUnreachableOrganizations();

                // Filtering happens before the empty check, so if every search result is skipped
                // the command reports that no unreachable organization was found.
                FilterOrganizationsToSkip(orgIdsToDelete, settings.OrganizationsToSkip);

                if (orgIdsToDelete.Count == 0)
                {
                    channelPrinter.Print("No unreachable organization found.");
                    channelPrinter.WriteCommandResult(0);
                    return;
                }

                if (settings.IsPreviewMode)
                {
                    PrintUnreachableOrganizations(orgIdsToDelete, channelPrinter);
                    channelPrinter.WriteCommandResult(0);
                    return;
                }

                // Organizations are erased one at a time; if an erase throws, the earlier erasures
                // stay done, the rest are not attempted, and the catch reports result 1.
                DeleteOrganizations(orgIdsToDelete, channelPrinter);
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Holds the parsed command options; a null Settings from ParseArguments means the
        /// arguments were rejected.
        /// </summary>
        class Settings
        {
            internal readonly HashSet<uint> OrganizationsToSkip;
            internal readonly bool IsPreviewMode;

            internal Settings(
                HashSet<uint> organizationsToSkip,
                bool bIsPreviewMode)
            {
                OrganizationsToSkip = organizationsToSkip;
                IsPreviewMode = bIsPreviewMode;
            }
        }

        static void FilterOrganizationsToSkip(
            List<uint> unreachableOrgIds,
            HashSet<uint> organizationsToSkip)
        {
            if (organizationsToSkip.Count == 0)
                return;

            // Walks backwards so RemoveAt never shifts an element that is still to be visited;
            // duplicates are all removed, e.g. [5, 7, 7] with skip {7} becomes [5].
            for (int i = unreachableOrgIds.Count - 1; i >= 0; i--)
            {
                if (organizationsToSkip.Contains(unreachableOrgIds[i]))
                    unreachableOrgIds.RemoveAt(i);
            }
        }

        static void PrintUnreachableOrganizations(
            List<uint> orgIdsToDelete,
            ProcessChannelPrinter channelPrinter)
        {
            channelPrinter.Print($"{orgIdsToDelete.Count} unreachable organizations found:");

            foreach (uint orgId in orgIdsToDelete)
            {
                channelPrinter.Print(orgId.ToString());
            }
        }

        static void DeleteOrganizations(
            List<uint> orgIdsToDelete,
            ProcessChannelPrinter channelPrinter)
        {
            for (int i = 0; i < orgIdsToDelete.Count; i++)
            {
                uint orgId = orgIdsToDelete[i];
                // Progress is 1-based, so the third of five ids prints (3/5).
                channelPrinter.Print($"Deleting organization {orgId} ({i+1}/{orgIdsToDelete.Count})...");
                Codice.CM.Data.Datalayer.Fs().EraseCloudOrganizationById(orgId);
            }
        }

        /// <summary>
        /// Splits on spaces and tabs with empty entries dropped, and matches options ignoring case;
        /// an empty string yields no tokens and default settings (nothing skipped, not preview).
        /// Example: "--skip 3,4 --preview" gives skip {3,4} with preview on, while "--skip" alone
        /// or any unknown token gives null.
        /// </summary>
        static Settings ParseArguments(string cmdArguments)
        {
            string[] args = cmdArguments.Trim().Split(
                new char[] { '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            HashSet<uint> organizationsToSkip = new HashSet<uint>();
            bool bIsPreviewMode = false;

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("--preview", StringComparison.OrdinalIgnoreCase))
                {
                    bIsPreviewMode = true;
                    continue;
                }

                if (args[i].Equals("--skip", StringComparison.OrdinalIgnoreCase))
                {
                    // --skip consumes the next token as its value; repeated --skip options add to
                    // the same set.
                    i++;
                    if (i >= args.Length || !TryParseOrganizations(args[i], organizationsToSkip))
                        return null;

                    continue;
                }

                return null;
            }

            return new Settings(organizationsToSkip, bIsPreviewMode);
        }

        /// <summary>
        /// Adds each comma-separated id to the set and fails at the first piece that is not a uint;
        /// "3,,4" fails on the empty piece and "-1" fails as well, which makes the whole argument
        /// string invalid.
        /// </summary>
        static bool TryParseOrganizations(string arg, HashSet<uint> organizationsToSkip)
        {
            string[] organizationsToSkipStr = arg.Split(',');

            if (organizationsToSkipStr.Length == 0)
                return false;

            foreach (string organization in organizationsToSkipStr)
            {
                uint orgId;

                if (!uint.TryParse(organization, out orgId))
                    return false;

                organizationsToSkip.Add(orgId);
            }

            return true;
        }
    }
}
