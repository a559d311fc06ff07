using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Deletes repositories listed on the command line ("orgId repId") or in a file ("--file path",
    /// one "orgId,repId" per line). Any listed repository still found in storage is skipped.
    /// "--preview" only lists what would be deleted.
    /// </summary>
    internal static class CleanupRepositoriesCommand
    {
        internal static void Run(
            Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                if (Organizations.GetIfConfigured() == null)
                {
                    printer.Print("Organizations are not supported by this server");
                    printer.WriteCommandResult(1);
                    return;
                }

                // Check for preview flag
                bool isPreview = line.ExtraInfo.Contains("--preview", StringComparison.OrdinalIgnoreCase);
                // Remove preview flag after checking it
                if (isPreview)
                {
                    // Every occurrence is removed, in any casing, so the flag cannot be parsed as
                    // an orgId or repId token.
                    line.ExtraInfo = line.ExtraInfo.Replace(
                        "--preview", string.Empty, StringComparison.OrdinalIgnoreCase);
                }

                // Dictionary, when key is OrgId (uint) and value is a List of RepIds
                Dictionary<uint, List<RepId>> deleteCandidates = GetDeleteCandidatesList(line.ExtraInfo);

                // All input was parsed above, so a malformed entry throws before any repository is
                // erased.
                if (deleteCandidates.Count == 0)
                {
                    printer.Print("No repositories to clean specified.");
                    printer.WriteCommandResult(1);
                    return;
                }

                printer.Print(isPreview ?
                    "Checking repositories to delete..." :
                    "Cleaning up repositories...");

                int processedOrgs = 0;
                foreach (var orgIdListRepIdPair in deleteCandidates)
                {
                    uint orgId = orgIdListRepIdPair.Key;
                    List<RepId> repIdsToDelete = orgIdListRepIdPair.Value;

                    printer.Print($"Processing repositories for organization " +
                        $"{orgId} ({++processedOrgs}/{deleteCandidates.Count})...");

                    // Repositories still present in storage for this organization; listed ids
                    // found here are protected from deletion.
                    List<RepId> repsInTheStorage = RepositoryQueryFactory.Get().GetRepIdList(orgId, null);

                    // Check if the list of RepIds to delete contains RepIds that exist in the storage
                    if (repsInTheStorage.Count > 0)
                    {
                        // Walking backwards keeps RemoveAt from shifting entries that have not
                        // been checked yet.
                        for (int i = repIdsToDelete.Count - 1; i >= 0; i--)
                        {
                            if (repsInTheStorage.Contains(repIdsToDelete[i]))
                            {
                                printer.Print($"{orgId}, {repIdsToDelete[i]} is in the storage and won't be processed");
                                repIdsToDelete.RemoveAt(i);
                            }
                        }
                    }

                    if (repIdsToDelete.Count == 0)
                    {
                        printer.Print($"No repositories to clean for organization {orgId}");
                        continue;
                    }

                    if (isPreview)
                    {
                        foreach (var repId in repIdsToDelete)
                        {
                            printer.Print($"(preview) {repId} selected for deletion");
                        }
                        continue;
                    }

                    // The remaining ids are erased one by one; an exception stops the rest and
                    // ends the command with result 1.
                    CleanupAllRepositoriesCommand.CleanupRepositoriesForOrganization(
                       orgId, repIdsToDelete, printer);
                }

                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                printer.Print("Error: " + ex.Message);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Depending on the input parameters, gets the list either from the console line,
        /// or from a file path. This is the list of repositories that should be checked
        /// for deletion.
        /// </summary>
        /// <param name="extraInfo">Console line without the 'cleanup-repos' part.</param>
        /// <returns>Dictionary, where Key is OrgId and Value is a List x RepId.</returns>
        static Dictionary<uint, List<RepId>> GetDeleteCandidatesList(string extraInfo)
        {
            string[] args = ArgumentsParser.ParseArguments(extraInfo);

            // If reading from the file
            if (extraInfo.Contains("--file", StringComparison.OrdinalIgnoreCase))
            {
                return GetOrgRepoDeleteCandidateListFromFile(GetFilePathFromArguments(args));
            }

            // Info fetched from the console line
            Dictionary<uint, List<RepId>> repsByOrg = new Dictionary<uint, List<RepId>>();
            // From the command line only the first two tokens are used, so exactly one pair is
            // added.
            AddOrgIdRepId(ParseOrgRepoFromStringArray(args), repsByOrg);

            return repsByOrg;
        }

        /// <summary>
        /// Parses args, returns file path.
        /// </summary>
        static string GetFilePathFromArguments(string[] args)
        {
            // The bound stops one token early so args[i + 1] always exists. A trailing "--file"
            // with no path ends in the exception below.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i].Equals("--file", StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }

            throw new Exception("File path cannot be empty");
        }

        /// <summary>
        /// Reads a file where OrgId is first entry,
        /// and RepId is second, separated by comma. Processes each line of the file,
        /// and adds OrdId + RepId to the dictionary (Key is OrdId,
        /// Value is a list of RepIds related to the OrgId). Result is returned as a dictionary
        /// where Key is OrgId (uint) and Value is a list of RepIds(List)
        /// </summary>
        /// <param name="pathToFile">File path with RepIds</param>
        /// <returns>
        /// Dictionary, when Key is OrgId (uint) and Value is a list of RepIds (List)
        /// </returns>
        static Dictionary<uint, List<RepId>> GetOrgRepoDeleteCandidateListFromFile(string pathToFile)
        {
            if (!File.Exists(pathToFile))
            {
                throw new Exception("Could not find the file " + pathToFile);
            }

            Dictionary<uint, List<RepId>> repsByOrg = new Dictionary<uint, List<RepId>>();

            using (StreamReader stream = new StreamReader(pathToFile))
            {
                string? line;
                while ((line = stream.ReadLine()) != null)
                {
                    // Empty fields are dropped, so "5,,x" reads as "5" and "x". A blank line has
                    // no fields and throws, aborting the whole read.
                    string[] lineArray = line.Split(',', StringSplitOptions.RemoveEmptyEntries);

                    AddOrgIdRepId(ParseOrgRepoFromStringArray(lineArray), repsByOrg);
                }
            }

            return repsByOrg;
        }

        static OrgIdAndRepId ParseOrgRepoFromStringArray(string[] args)
        {
            // Only the first two entries are used; any further ones are ignored.
            if (args.Length < 2)
            {
                throw new Exception("Wrong format, 'orgId repId' format was expected");
            }

            if (!uint.TryParse(args[0], out uint orgId))
            {
                throw new Exception("Wrong orgId: " + args[0]);
            }

            RepId repId = RepIdParser.FromString(args[1]);
            if (repId.Equals(RepId.Invalid))
            {
                throw new Exception("Wrong repId: " + args[1]);
            }

            return new OrgIdAndRepId(orgId, repId);
        }

        /// <summary>
        /// Adds OrgIdAndRepId to the Dictionary. If key by provided value orgId does not
        /// exist - creates it. Adds repId to the list - value for orgId
        /// </summary>
        /// <param name="orgIdRepId">OrgId and RepId</param>
        /// <param name="repsByOrg">
        /// Dictionary, where Key is OrgId (uint) and Value is List of repIds for given orgId
        /// </param>
        static void AddOrgIdRepId(OrgIdAndRepId orgIdRepId, Dictionary<uint, List<RepId>> repsByOrg)
        {
            // Duplicate pairs are not merged; the same repId is added to the list once per
            // occurrence.
            if (!repsByOrg.TryGetValue(orgIdRepId.OrgId, out List<RepId> reps))
            {
                reps = new List<RepId>();
                repsByOrg.Add(orgIdRepId.OrgId, reps);
            }

            reps.Add(orgIdRepId.RepId);
        }

        struct OrgIdAndRepId
        {
            public readonly uint OrgId;
            public readonly RepId RepId;

            internal OrgIdAndRepId(uint orgId, RepId repId)
            {
                OrgId = orgId;
                RepId = repId;
            }
        }
    }
}
