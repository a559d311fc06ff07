/*
 * Stores the build a merge bot has in progress as one line of text, in a file named after the bot
 * inside the devops folder. Load returns null when the file is missing or its content cannot be
 * parsed. Save overwrites the file and Delete removes it. The nested Serialization class owns the
 * text format: seven fields joined with "#@#". The last field holds the xlink shelves, each
 * written as id@repository and joined with "%-%".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public class BuildInProgressStorage : TrunkBot.TrunkMergebot.IStoreBuildInProgress
    {
        /// <summary>
        /// Each bot name gets its own file: bot "main" with devops path "/devops" gives
        /// "/devops/build-in-progress.main.txt".
        /// </summary>
        internal BuildInProgressStorage(string devopsPath, string botName)
        {
            mFilePath = Path.Combine(
                devopsPath,
                $"build-in-progress.{botName}.txt");
        }

        TrunkBot.TrunkMergebot.BuildInProgress TrunkBot.TrunkMergebot.IStoreBuildInProgress.Load()
        {
            return Serialization.Deserialize(mFilePath);
        }

        void TrunkBot.TrunkMergebot.IStoreBuildInProgress.Save(
            TrunkBot.TrunkMergebot.BuildInProgress buildInProgress)
        {
            Serialization.Serialize(mFilePath, buildInProgress);
        }

        /// <summary>
        /// File.Delete does not throw when the file is missing from an existing folder, so deleting
        /// with nothing saved does nothing.
        /// </summary>
        void TrunkBot.TrunkMergebot.IStoreBuildInProgress.Delete()
        {
            File.Delete(mFilePath);
        }

        private static class Serialization
        {
            private const string SEPARATOR = "#@#";
            private const string XLINK_CHANGESET_SEPARATOR = "%-%";

            internal static void Serialize(string file, TrunkBot.TrunkMergebot.BuildInProgress build)
            {
                string serializedXlinkShelves = string.Empty;
                // A null shelf list is written as an empty seventh field. An empty list produces
                // the same text, and both read back as null.
                if (build.XlinkShelves != null)
                {
                    serializedXlinkShelves = string.Join(
                        XLINK_CHANGESET_SEPARATOR,
                        build.XlinkShelves.Select(
                            xlinkChangeset => SerializeXlinkChangeset(xlinkChangeset)));
                }

                // The field order must match the part indexes in Deserialize: 0 repository, 1
                // branch, 2 changeset or shelve id, 3 build stage as a byte number, 4 start time,
                // 5 build id, 6 xlink shelves.
                string serializedData = string.Join(
                    SEPARATOR,
                    build.Repository,
                    build.BranchName,
                    build.CsetOrShelveId,
                    (byte)build.BuildStage,
                    build.IniBuildTime,
                    build.BuildId,
                    serializedXlinkShelves);

                File.WriteAllText(file, serializedData);
            }

            internal static TrunkBot.TrunkMergebot.BuildInProgress Deserialize(string file)
            {
                if (!File.Exists(file))
                    return null;

                string serializedData = string.Empty;
                try
                {
                    serializedData = File.ReadAllText(file);
                    // StringSplitOptions.None keeps empty fields, so the indexes stay aligned even
                    // when a value such as BuildId is empty.
                    string[] parts = serializedData.Split(new[] { SEPARATOR }, StringSplitOptions.None);

                    List<MergeToXlinkChangeset> xlinkChangesets = null;

                    // Content with fewer than seven fields throws here and lands in the catch. The
                    // catch logs it and returns null, the same result as no file at all.
                    if (!string.IsNullOrEmpty(parts[6]))
                    {
                        string[] serializedXlinkShelves = parts[6].Split(
                            new[] { XLINK_CHANGESET_SEPARATOR },
                            StringSplitOptions.None);

                        xlinkChangesets = new List<MergeToXlinkChangeset>(
                            serializedXlinkShelves.Length);

                        foreach (string serializedXlinkShelf in serializedXlinkShelves)
                        {
                            xlinkChangesets.Add(DeserializeXlinkChangeset(serializedXlinkShelf));
                        }
                    }

                    // The constructor takes the shelves before the stage and start time, which
                    // differs from the file order. BuildId is assigned separately afterwards.
                    TrunkBot.TrunkMergebot.BuildInProgress build =
                        new TrunkBot.TrunkMergebot.BuildInProgress(
                            parts[0],
                            parts[1],
                            int.Parse(parts[2]),
                            xlinkChangesets,
                            (TrunkBot.TrunkMergebot.BuildInProgress.BuildType)byte.Parse(parts[3]),
                            int.Parse(parts[4]));
                    build.BuildId = parts[5];
                    return build;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The content of file '{0}' is not valid. Content '{1}'. Error: {2}",
                        file, serializedData, ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Writes the id, then '@', then the repository: changeset 42 in "lib" becomes
            /// "42@lib".
            /// </summary>
            private static string SerializeXlinkChangeset(
                MergeToXlinkChangeset changeset)
            {
                return changeset.ChangesetId.ToString() + CHANGESET_REPO_NAME_SEPARATOR + changeset.RepositoryName;
            }

            /// <summary>
            /// Splits at the first '@', so "42@lib@x" gives id 42 and repository "lib@x". A value
            /// with no '@' makes IndexOf return -1, and Substring(0, -1) then throws, which
            /// Deserialize catches.
            /// </summary>
            private static MergeToXlinkChangeset DeserializeXlinkChangeset(string value)
            {
                int indexOfRepoNameSeparator = value.IndexOf(CHANGESET_REPO_NAME_SEPARATOR);

                return new MergeToXlinkChangeset()
                {
                    RepositoryName = value.Substring(indexOfRepoNameSeparator + 1),
                    ChangesetId = int.Parse(value.Substring(0, indexOfRepoNameSeparator))
                };
            }

            // the separator should be different from the one for XLINK_CHANGESET_SEPARATOR
            const char CHANGESET_REPO_NAME_SEPARATOR = '@';
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
        readonly string mFilePath;
    }
}
