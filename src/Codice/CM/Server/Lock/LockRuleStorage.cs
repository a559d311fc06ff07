/*
 * Reads and edits an organization's lock rules, which are kept in one lock.conf file per
 * organization that LockRulesFile parses and writes. Each public method except ClearForTesting
 * resolves the organization's file path and takes the per-organization lock. It then reads the
 * whole file into a dictionary keyed by repository name, project name or "*". Methods that edit
 * write the whole dictionary back, and the lock is released in a finally block. Each entry pairs
 * free rule text with optional destination and excluded branch lists, and edits that change one
 * part copy the other parts from the existing entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

namespace Codice.CM.Server.Lock
{
    public class LockRuleStorage
    {
        public LockRuleStorage(
            string baseDirectory,
            ILockPerOrganization storeLock)
        {
            mBaseDirectory = baseDirectory;
            mStoreLock = storeLock;
        }

        /// <summary>
        /// Returns null when no entry applies at any of the three levels that
        /// GetRepositoryLockRulesEntry searches.
        /// </summary>
        public string GetRepositoryRules(uint orgId, string repName, string projectName)
        {
            return GetRepositoryLockRulesEntry(orgId, repName, projectName)?.Rules;
        }

        /// <summary>
        /// Tries the exact repository name first, then the project name when one is given, then the
        /// "*" entry, and the first hit wins. An entry for the repository therefore hides the
        /// project and global ones even when its rule text is empty. Example: with entries "*" and
        /// "proj", asking for repository "r1" in project "proj" returns the "proj" entry. Returns
        /// null when nothing matches, including when the file does not exist.
        /// </summary>
        public LockRulesFile.Entry GetRepositoryLockRulesEntry(uint orgId, string repName, string projectName)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> rules = LockRulesFile.Parse(configFilePath);

                if (rules.TryGetValue(repName, out LockRulesFile.Entry lockRulesEntry))
                    return lockRulesEntry;

                if (!string.IsNullOrEmpty(projectName) &&
                    rules.TryGetValue(projectName, out lockRulesEntry))
                    return lockRulesEntry;

                if (rules.TryGetValue(LockRulesFile.ALL_REPOS, out lockRulesEntry))
                    return lockRulesEntry;

                return null;
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Looks only at the repository's own header and the "*" header, with no project-level
        /// lookup. A null result means the file is missing or neither header exists.
        /// </summary>
        public List<string> GetRepositoryDestinationBranches(uint orgId, string repName)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                return LockRulesFile.ParseDestinationBranches(repName, configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Appends one rule to the repository's own entry and keeps its branch lists. If the
        /// repository has no entry, one is created with no branch lists. Project and "*" rules are
        /// never copied in, because GetRepoEntry reads only the exact repository key.
        /// </summary>
        public void AddRule(uint orgId, string repoName, string newRule)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> entries = LockRulesFile.Parse(configFilePath);
                LockRulesFile.Entry entry = GetRepoEntry(entries, repoName);

                entries[repoName] = new LockRulesFile.Entry(
                    entry.DestinationBranches,
                    entry.ExcludedBranches,
                    GetNewRuleText(entry.Rules, newRule));

                LockRulesFile.Save(entries, configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Returns the parsed dictionary, which is empty when the file does not exist.
        /// </summary>
        public Dictionary<string, LockRulesFile.Entry> GetAllRepositoriesRules(uint orgId)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                return LockRulesFile.Parse(configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Renames every key that equals oldName or starts with oldName followed by '/', and keeps
        /// the rest of the key. Example: renaming "game" to "play" turns "game" into "play" and
        /// "game/art" into "play/art", but leaves "gamedev" alone. Any exception is logged and not
        /// rethrown, so callers see no failure, and the lock is still released.
        /// </summary>
        public void UpdateRepositoryName(uint orgId, string oldName, string newName)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> entries = LockRulesFile.Parse(configFilePath);
                bool wasChanged = false;

                // Iterates over a snapshot because the loop removes and adds keys in the
                // dictionary it walks.
                foreach (var entry in entries.ToArray())
                {
                    if (!entry.Key.StartsWith(oldName))
                        continue;

                    // The prefix test alone would also match "gamedev", so a longer key is
                    // accepted only when the next character is '/'.
                    if (entry.Key.Length != oldName.Length &&
                        entry.Key[oldName.Length] != '/')
                        continue;

                    string newEntryKey = entry.Key.Length == oldName.Length
                        ? newName
                        : newName + entry.Key.Substring(oldName.Length);

                    wasChanged = true;
                    entries.Remove(entry.Key);
                    // An existing key equal to the new name is overwritten by the renamed entry.
                    entries[newEntryKey] = entry.Value;
                }

                if (wasChanged)
                    LockRulesFile.Save(entries, configFilePath);
            }
            catch (Exception ex)
            {
                var log = LogManager.GetLogger("LockRuleStorage");
                log.ErrorFormat("Failed to update the repository name from '{0}' to '{1}' on the lock rules (orgId:{2}). Error: {3}{4}{5}",
                                 oldName, newName, orgId, ex.Message, Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Replaces the whole file with exactly the given repository-to-rules map, so keys missing
        /// from lockRules are dropped. Branch lists of keys that already existed are carried over.
        /// Unlike SetRules, entries are kept even when their rule text is empty.
        /// </summary>
        public void SetAllRules(
            uint orgId,
            Dictionary<string, string> lockRules)
        {
            string orgConfigFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> entries = new Dictionary<string, LockRulesFile.Entry>(lockRules.Count);
                foreach (var lockRule in lockRules)
                {
                    // The current file supplies only the branch lists to preserve. Nothing else
                    // from it survives, because the saved dictionary is built separately.
                    Dictionary<string, LockRulesFile.Entry> configEntries = LockRulesFile.Parse(orgConfigFilePath);

                    List<string> destinationBranches = null;
                    List<string> excludedBranches = null;

                    if(configEntries.TryGetValue(lockRule.Key, out var entry))
                    {
                        destinationBranches = entry.DestinationBranches;
                        excludedBranches = entry.ExcludedBranches;
                    }

                    entries.Add(lockRule.Key, new LockRulesFile.Entry(destinationBranches, excludedBranches, lockRule.Value));
                }

                LockRulesFile.Save(entries, orgConfigFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Sets the rule text of the repository's own entry and keeps its branch lists. When the
        /// result has no rule text and no branches, the entry is removed, so lookups fall back to
        /// the project or "*" entry.
        /// </summary>
        public void SetRules(
            uint orgId,
            string repoName,
            string rules)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> entries = LockRulesFile.Parse(configFilePath);
                LockRulesFile.Entry entry = GetRepoEntry(entries, repoName);

                if (IsEmptyEntry(rules, entry.DestinationBranches, entry.ExcludedBranches))
                {
                    entries.Remove(repoName);
                }
                else
                {
                    entries[repoName] = new LockRulesFile.Entry(
                        entry.DestinationBranches,
                        entry.ExcludedBranches,
                        rules);
                }

                LockRulesFile.Save(entries, configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Overwrites the rules and both branch lists of the repository's entry. The parameters put
        /// excludedBranches before destinationBranches, while Entry takes the destination list
        /// first. An all-empty result removes the entry, as in the shorter overload.
        /// </summary>
        public void SetRules(
            uint orgId,
            string repoName,
            string rules,
            List<string> excludedBranches,
            List<string> destinationBranches)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> entries = LockRulesFile.Parse(configFilePath);

                if (IsEmptyEntry(rules, destinationBranches, excludedBranches))
                {
                    entries.Remove(repoName);
                }
                else
                {
                    entries[repoName] = new LockRulesFile.Entry(
                        destinationBranches,
                        excludedBranches,
                        rules);
                }

                LockRulesFile.Save(entries, configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Stores empty rule text instead of removing the entry, so GetRepositoryLockRulesEntry
        /// stops at this entry and the project and "*" rules no longer apply. Branch lists are
        /// kept. The entry survives a save and reload because Parse creates an entry for every
        /// header, even one with no rule lines.
        /// </summary>
        public void SetNoRulesOverride(
            uint orgId,
            string repoName)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> entries = LockRulesFile.Parse(configFilePath);
                LockRulesFile.Entry entry = GetRepoEntry(entries, repoName);

                entries[repoName] = new LockRulesFile.Entry(
                    entry.DestinationBranches,
                    entry.ExcludedBranches,
                    string.Empty);

                LockRulesFile.Save(entries, configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// True only when the rules are null, empty or whitespace and both lists are null or empty.
        /// Lists read back from the file are empty rather than null, because Save always writes
        /// both branch prefixes.
        /// </summary>
        static bool IsEmptyEntry(
            string rules,
            List<string> destinationBranches,
            List<string> excludedBranches)
        {
            if (!string.IsNullOrWhiteSpace(rules))
                return false;

            if (destinationBranches != null && destinationBranches.Count > 0)
                return false;

            return excludedBranches == null || excludedBranches.Count <= 0;
        }

        /// <summary>
        /// Rewrites the file even when the repository had no entry.
        /// </summary>
        public void Delete(uint orgId, string repoName)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                Dictionary<string, LockRulesFile.Entry> rules = LockRulesFile.Parse(configFilePath);
                rules.Remove(repoName);

                LockRulesFile.Save(rules, configFilePath);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        public void ClearOrganizationForTesting(uint orgId)
        {
            string configFilePath = GetOrganizationConfigFile(orgId);
            mStoreLock.Acquire(orgId);
            try
            {
                if (File.Exists(configFilePath))
                {
                    File.Delete(configFilePath);
                }
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        // this is used only on tests
        internal void ClearForTesting()
        {
            if (!Directory.Exists(mBaseDirectory))
            {
                return;
            }

            // If locks are cloud, then delete each organization folder.
            // If NOT, the only organization is orgId=0, so delete the file.
            if (Organizations.GetIfConfigured() == null)
            {
                File.Delete(Path.Combine(mBaseDirectory, LOCKS_CONFIG_FILE));
                return;
            }

            // Recursively deletes each subfolder whose name starts with "org_", leaving any other
            // content of the base directory.
            string[] dirs = Directory.GetDirectories(mBaseDirectory, "org_*");
            foreach (string dir in dirs)
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Returns a blank entry with null branch lists and empty rules when the repository has no
        /// entry of its own, so callers can build from its fields without null checks. It never
        /// falls back to project or "*" entries.
        /// </summary>
        static LockRulesFile.Entry GetRepoEntry(
            Dictionary<string, LockRulesFile.Entry> rules,
            string repoName)
        {
            if (rules.TryGetValue(repoName, out LockRulesFile.Entry entry))
                return entry;

            return new LockRulesFile.Entry(null, null, string.Empty);
        }

        string GetOrganizationConfigFile(uint orgId)
        {
            // <orgId = 0> is the case when we are using the non-cloud locks.
            // We can store them into base directory without any organization.
            if (orgId == 0)
            {
                return Path.Combine(mBaseDirectory, LOCKS_CONFIG_FILE);
            }
            
            return CloudConfigFolder.GetOrganizationFilePathFromBasePath(mBaseDirectory, orgId, LOCKS_CONFIG_FILE);
        }

        /// <summary>
        /// Makes the new rule start on its own line. Example: "a" plus "b" gives "a", a newline,
        /// then "b". Text read by Parse already ends with a newline because AppendLine adds each
        /// rule line, so the new rule is appended directly without a blank line.
        /// </summary>
        static string GetNewRuleText(string existingRules, string newRule)
        {
            if (string.IsNullOrEmpty(existingRules))
                return newRule;

            if (existingRules.EndsWith(Environment.NewLine))
                return existingRules + newRule;

            return existingRules + Environment.NewLine + newRule;
        }

        readonly string mBaseDirectory;
        /// <summary>
        /// Keyed by orgId. Each public method except ClearForTesting holds it for a full read, or
        /// read-modify-write, of the organization's file.
        /// </summary>
        readonly ILockPerOrganization mStoreLock;

        const string LOCKS_CONFIG_FILE = "lock.conf";
    }
}
