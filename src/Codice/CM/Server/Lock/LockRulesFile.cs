/*
 * Reads and writes the text format of a lock rules file. An entry is a header line starting with
 * "rep:" that names a repository, optionally followed by destination branches after "br:" or
 * "destination_branches:" and excluded branches after "excluded_branches:". The rule lines that
 * follow belong to that entry until the next header. Parse turns the file into a dictionary keyed
 * by repository name, ParseDestinationBranches scans only headers for one repository, and Save
 * writes a dictionary back in the same layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Codice.CM.Server.Lock
{
    public static class LockRulesFile
    {
        /// <summary>
        /// Writes each entry as a header line followed by its rule text, and skips keys that are
        /// empty or whitespace. Example: key "r1" with destination ["/main"] and no excluded list
        /// becomes "rep: r1 br:/main excluded_branches:". Rule text from Parse already ends in a
        /// newline, so WriteLine adds a blank line that Parse later skips.
        /// </summary>
        public static void Save(Dictionary<string, Entry> entries, string lockConfigPath)
        {
            using (Stream writer = CreateFileStreamWriter(lockConfigPath))
            using (TextWriter textWriter = new StreamWriter(writer))
            {
                foreach (string repname in entries.Keys)
                {
                    if (string.IsNullOrWhiteSpace(repname))
                        continue;

                    Entry entry = entries[repname];

                    string excludedBranchesSerialized = SerializeBranchesList(entry.ExcludedBranches);
                    string destinationBranchesSerialized = SerializeBranchesList(entry.DestinationBranches);

                    textWriter.WriteLine("{0} {1} {2}{3} {4}{5}",
                        REP_PREFIX, repname,
                        BRANCH_PREFIX, destinationBranchesSerialized,
                        EXCLUDED_BRANCHES_PREFIX, excludedBranchesSerialized);
                    textWriter.WriteLine(entry.Rules);
                }
            }
        }

        /// <summary>
        /// Branch lists may be null, and Rules holds the rule lines joined with newlines.
        /// </summary>
        public class Entry
        {
            public readonly List<string> DestinationBranches;
            public readonly List<string> ExcludedBranches;
            public readonly string Rules;

            public Entry(
                List<string> destinationBranches,
                List<string> excludedBranches,
                string rules)
            {
                DestinationBranches = destinationBranches;
                ExcludedBranches = excludedBranches;
                Rules = rules;
            }
        }

        /// <summary>
        /// Returns an empty dictionary when the file is missing. Every line is trimmed, and comment
        /// lines starting with "//" and empty lines are dropped everywhere, including inside rule
        /// text, so they do not survive a save. Lines before the first header are ignored, and each
        /// later non-header line goes to the current entry's rule text.
        /// </summary>
        public static Dictionary<string, Entry> Parse(string lockConfigPath)
        {
            Dictionary<string, Entry> result = new Dictionary<string, Entry>();

            if (!File.Exists(lockConfigPath))
                return result;

            StringBuilder rule = null;
            bool parseRepositoryHeaderDone = false;
            RepositoryHeader repositoryHeader = null;

            using (Stream reader = CreateFileStreamReader(lockConfigPath))
            using (TextReader textReader = new StreamReader(reader))
            {
                string line;
                while ((line = textReader.ReadLine()) != null)
                {
                    line = line.Trim();

                    if (line.StartsWith(COMMENT_PREFIX))
                        continue;

                    if (line == string.Empty)
                        continue;

                    bool isRepositoryRule = IsRepositoryRule(line);
                    if (!isRepositoryRule && !parseRepositoryHeaderDone)
                        continue;

                    if (!isRepositoryRule)
                    {
                        rule.AppendLine(line);
                        continue;
                    }

                    // Adds the entry collected so far before the new header replaces it.
                    if (parseRepositoryHeaderDone)
                        AddRepositoryRule(repositoryHeader, rule, result);

                    repositoryHeader = ParseRepositoryHeader(line);

                    rule = new StringBuilder();
                    parseRepositoryHeaderDone = true;
                }

                if (!parseRepositoryHeaderDone)
                    return result;

                // The last entry has no following header, so it is added after the loop.
                AddRepositoryRule(repositoryHeader, rule, result);
            }

            return result;
        }

        const string COMMENT_PREFIX = "//";

        /// <summary>
        /// Returns the destination list of the first header for repName or, if there is none, that
        /// of the last "*" header. Returns null when the file is missing or neither header appears.
        /// Rule lines are skipped unparsed.
        /// </summary>
        public static List<string> ParseDestinationBranches(string repName, string lockConfigPath)
        {
            if (!File.Exists(lockConfigPath))
                return null;

            List<string> allReposBranches = null;
            using (Stream reader = CreateFileStreamReader(lockConfigPath))
            using (TextReader textReader = new StreamReader(reader))
            {
                string line;
                while ((line = textReader.ReadLine()) != null)
                {
                    line = line.Trim();

                    if (line.StartsWith(COMMENT_PREFIX))
                        continue;

                    if (line == string.Empty)
                        continue;

                    if (!IsRepositoryRule(line))
                        continue;

                    RepositoryHeader repositoryHeader = ParseRepositoryHeader(line);
                    if (repositoryHeader.Repository.Equals(repName))
                        return repositoryHeader.DestinationBranches;

                    if (repositoryHeader.Repository.Equals(ALL_REPOS))
                        allReposBranches = repositoryHeader.DestinationBranches;
                }
            }
            return allReposBranches;
        }

        private static bool IsRepositoryRule(string line)
        {
            return line.StartsWith(REP_PREFIX);
        }

        /// <summary>
        /// Strips legacy markers, then takes fields from the right. Excluded branches come first
        /// because they follow the destination branches in the saved layout, then destination
        /// branches, leaving "rep:" and the name. Example: "rep: r1 br:/main
        /// excluded_branches:/main/tmp" gives excluded ["/main/tmp"], destination ["/main"] and
        /// name "r1".
        /// </summary>
        private static RepositoryHeader ParseRepositoryHeader(string line)
        {
            line = RemoveRequireHeadIfExists(line);
            line = RemoveLockServerExists(line);

            int index;
            List<string> excludedBranches = ParseExcludedBranches(line, out index);
            if (index != -1)
                line = line.Substring(0, index);

            List<string> destinationBranches = ParseDestinationBranches(line, out index);
            if (index != -1)
                line = line.Substring(0, index);

            string repName = line.Substring(REP_PREFIX.Length).Trim();

            return new RepositoryHeader(repName, destinationBranches, excludedBranches);
        }

        /// <summary>
        /// Case-insensitive, and removes the marker only when it ends the line.
        /// </summary>
        private static string RemoveRequireHeadIfExists(string line)
        {
            if (!line.EndsWith(DEPRECATED_REQUIRE_HEAD,
                StringComparison.OrdinalIgnoreCase))
                return line;

            return line.Substring(0, line.Length - DEPRECATED_REQUIRE_HEAD.Length);
        }

        /// <summary>
        /// Prefers "br:" and tries "destination_branches:" only when "br:" is absent. index
        /// receives the prefix position so the caller can cut the line there; it is -1 when no
        /// prefix is found, and the result is then null.
        /// </summary>
        private static List<string> ParseDestinationBranches(string line, out int index)
        {
            string branchPrefix = BRANCH_PREFIX;
            index = line.IndexOf(BRANCH_PREFIX);

            if (index == -1)
            {
                branchPrefix = DESTINATION_BRANCHES_PREFIX;
                index = line.IndexOf(DESTINATION_BRANCHES_PREFIX);
            }

            if (index == -1)
                return null;

            return ParseDestinationBranches(
                line.Substring(index + branchPrefix.Length));
        }

        private static List<string> ParseExcludedBranches(string line, out int index)
        {
            index = line.IndexOf(EXCLUDED_BRANCHES_PREFIX);
            if (index == -1)
                return null;

            return ParseExcludedBranches(
                line.Substring(index + EXCLUDED_BRANCHES_PREFIX.Length));
        }

        /// <summary>
        /// Drops the text from "lockserver:" up to the next "br:", or to the end of the line when
        /// no "br:" follows.
        /// </summary>
        private static string RemoveLockServerExists(string line)
        {
            int indexLockServerStart = line.IndexOf(LOCKSERVER_PREFIX);
            if (indexLockServerStart == -1)
                return line;

            int indexBranchesStart = line.IndexOf(BRANCH_PREFIX, indexLockServerStart);
            if (indexBranchesStart == -1)
                return line.Substring(0, indexLockServerStart);

            return line.Substring(0, indexLockServerStart) + line.Substring(indexBranchesStart);
        }

        /// <summary>
        /// Splits at a space followed by '/' or '*' without losing that character. Each separator
        /// is first doubled, so splitting on the single form leaves the character on the next item.
        /// Example: "/main /dev *tmp" becomes "/main //dev **tmp" and splits into "/main", "/dev"
        /// and "*tmp". Empty content gives an empty list, not null.
        /// </summary>
        private static List<string> ParseExcludedBranches(string content)
        {
            content = content.Replace(" /", " //")
                .Replace(" *", " **");

            return content.Split(
                new string[] { " /", " *" },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }

        /// <summary>
        /// Uses the same doubling with only " /", so a new item starts only at a space followed by
        /// '/'. Example: "/main /dev" gives "/main" and "/dev".
        /// </summary>
        private static List<string> ParseDestinationBranches(string content)
        {
            content = content.Trim().Replace(" /", " //");

            return content.Split(
                new string[] { " /" },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }

        private static void AddRepositoryRule(
            RepositoryHeader repositoryHeader,
            StringBuilder rule,
            Dictionary<string, Entry> result)
        {
            // Indexing instead of Add makes a repeated header replace the earlier entry.
            result[repositoryHeader.Repository] = new Entry(
                repositoryHeader.DestinationBranches,
                repositoryHeader.ExcludedBranches,
                rule.ToString());
        }

        private class RepositoryHeader
        {
            public readonly string Repository;
            public readonly List<string> DestinationBranches;
            public readonly List<string> ExcludedBranches;

            internal RepositoryHeader(
                string repository,
                List<string> destinationBranches,
                List<string> excludedBranches)
            {
                Repository = repository;
                DestinationBranches = destinationBranches;
                ExcludedBranches = excludedBranches;
            }
        }

        static FileStream CreateFileStreamReader(string lockConfigPath)
        {
            return new FileStream(lockConfigPath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so Save always replaces the whole content.
        /// </summary>
        static FileStream CreateFileStreamWriter(string lockConfigPath)
        {
            return new FileStream(lockConfigPath, FileMode.Create,
                FileAccess.Write, FileShare.ReadWrite);
        }

        /// <summary>
        /// Used for both lists despite the parameter name. Null becomes an empty string, so Save
        /// still writes the bare prefix.
        /// </summary>
        static string SerializeBranchesList(List<string> excludedBranches)
        {
            if (excludedBranches == null)
                return string.Empty;

            return string.Join(" ", excludedBranches);
        }

        const string REP_PREFIX = "rep:";
        const string LOCKSERVER_PREFIX = "lockserver:";
        const string BRANCH_PREFIX = "br:";
        const string DEPRECATED_REQUIRE_HEAD = "requirehead";
        const string EXCLUDED_BRANCHES_PREFIX = "excluded_branches:";
        const string DESTINATION_BRANCHES_PREFIX = "destination_branches:";

        /// <summary>
        /// The key meaning every repository, used as the last fallback in lookups.
        /// </summary>
        public const string ALL_REPOS = "*";
        public const string ALL_BRANCHES = "*";
    }
}
