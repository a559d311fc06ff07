/*
 * Stores each organization's merge rules in a config file. Organization 0 uses the file in the
 * base directory, and other organizations use a per-organization path under it. Every operation
 * resolves the organization id, then reads, changes and rewrites the whole file while holding that
 * organization's lock. Rules without an id get consecutive ids after the highest one present, both
 * on Read, which writes them back, and on Save. Edit and Delete match rules by those ids, and
 * Create always assigns a new one. UpdateRepositoryName logs its errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

namespace Codice.CM.Server.MergeRules
{
    public class StoreMergeRulesLocally : IStoreMergeRules
    {
        public StoreMergeRulesLocally(
            string baseDirectory,
            IGetOrganizationId getOrganizationId,
            ILockPerOrganization storeLock)
        {
            mBaseDirectory = baseDirectory;
            mStoreLock = storeLock;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// Max over nullable ints skips nulls, and an empty or all-null set gives null, so null + 1
        /// stays null and ?? yields 0. For ids {3, null, 7} the result is 8.
        /// </summary>
        static int GetNextId(IEnumerable<MergeRule> rules)
        {
            return rules.Max(rule => rule.Id) + 1 ?? 0;
        }

        MergeRule[] IStoreMergeRules.Read(string organization)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                MergeRule[] result = OrganizationMergeRules.Read(configFile);

                // When every rule already has an id, the file is returned without being rewritten.
                if (result.All(rule => rule.Id.HasValue))
                    return result;

                int id = GetNextId(result);

                foreach (var mergeRule in result)
                {
                    // Missing ids are numbered in file order: ids [5, null, null] become [5, 6,
                    // 7]. Existing ids are left as they are.
                    int ruleId = mergeRule.Id ?? id++;
                    mergeRule.Id ??= ruleId;
                }

                // The new ids are written back, so later reads and edits see the same numbers.
                OrganizationMergeRules.Write(result, configFile);

                return result;
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        void IStoreMergeRules.Save(string organization, MergeRule[] mergeRules)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            // The caller's rule objects get their ids before the lock is taken. A null array skips
            // numbering and is passed on to Write as is.
            if (mergeRules != null)
            {
                int id = GetNextId(mergeRules);

                foreach (var mergeRule in mergeRules)
                {
                    int ruleId = mergeRule.Id ?? id++;
                    mergeRule.Id ??= ruleId;
                }
            }

            mStoreLock.Acquire(orgId);
            try
            {
                // The whole file is replaced by the given rules.
                OrganizationMergeRules.Write(mergeRules, configFile);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        public bool Edit(string organization, int id, MergeRule mergeRule)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);

            try
            {
                MergeRule[] actualMergeRules = OrganizationMergeRules.Read(configFile);

                bool result = false;

                foreach (var actual in actualMergeRules)
                {
                    // Id is nullable, so a stored rule without an id never matches.
                    if (id != actual.Id)
                        continue;

                    // Only the rule's contents are copied, and the stored id is kept.
                    actual.Rule = mergeRule.Rule;
                    actual.IsEnabled = mergeRule.IsEnabled;
                    actual.MatchingFrom = mergeRule.MatchingFrom;
                    actual.MatchingTo = mergeRule.MatchingTo;
                    actual.RepositoriesPattern = mergeRule.RepositoriesPattern;
                    result = true;
                    break;
                }

                // The file is rewritten even when nothing matched; a false result tells the caller
                // that the id was not found.
                OrganizationMergeRules.Write(actualMergeRules, configFile);

                return result;
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        public MergeRule Create(string organization, MergeRule mergeRule)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);

            try
            {
                MergeRule[] actualMergeRules = OrganizationMergeRules.Read(configFile);

                // Any id the caller set is overwritten with the next free one.
                int id = GetNextId(actualMergeRules);

                mergeRule.Id = id;

                actualMergeRules = actualMergeRules.Append(mergeRule).ToArray();

                OrganizationMergeRules.Write(actualMergeRules, configFile);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }

            return mergeRule;
        }

        public int[] Delete(string organization, int[] ids)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            // deleteSet is used for lookups, while idsSet shrinks to the ids that were not found
            // and is returned. Passing ids [1, 9] when only 1 exists deletes 1 and returns [9].
            // Duplicate ids collapse.
            HashSet<int> deleteSet = new HashSet<int>(ids);
            HashSet<int> idsSet = new HashSet<int>(ids);

            mStoreLock.Acquire(orgId);

            try
            {
                MergeRule[] actualMergeRules = OrganizationMergeRules.Read(configFile);

                List<MergeRule> newRules = new List<MergeRule>();
                foreach (MergeRule rule in actualMergeRules)
                {
                    // Every stored rule is expected to have an id, since Id.Value throws for one
                    // without.
                    if (deleteSet.Contains(rule.Id.Value))
                    {
                        idsSet.Remove(rule.Id.Value);
                        continue;
                    }

                    newRules.Add(rule);
                }

                OrganizationMergeRules.Write(newRules.ToArray(), configFile);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }

            return idsSet.ToArray();
        }

        /// <summary>
        /// This method takes an organization id directly instead of a name.
        /// </summary>
        public void UpdateRepositoryName(uint orgId, string oldRepName, string newRepName)
        {
            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);

            try
            {
                MergeRule[] actualMergeRules = OrganizationMergeRules.Read(configFile);

                bool fileUpdated = false;
                foreach (MergeRule mergeRule in actualMergeRules)
                {
                    // A quick case-insensitive substring test skips patterns that cannot contain
                    // the old name.
                    if (string.IsNullOrEmpty(mergeRule.RepositoriesPattern) ||
                        !mergeRule.RepositoriesPattern.Contains(oldRepName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!RepositoryPatternMatch.TryReplaceRepositoryName(
                            mergeRule.RepositoriesPattern, oldRepName, newRepName, out string updatedPattern))
                        continue;

                    fileUpdated = true;
                    mergeRule.RepositoriesPattern = updatedPattern;
                }

                // The file is written only if at least one pattern changed.
                if (!fileUpdated)
                    return;

                OrganizationMergeRules.Write(actualMergeRules, configFile);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a rename never fails because of merge
                // rules. The lock is still released in finally.
                mLog.ErrorFormat("Failed to update the repository name from '{0}' to '{1}' on the merge rules " +
                    "of the organization {2} due to error: {3}{4}{5}",
                    oldRepName,
                    newRepName,
                    orgId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        string GetOrganizationConfigFile(uint orgId)
        {
            // Organization 0 keeps its file straight in the base directory.
            if (orgId == 0)
                return Path.Combine(mBaseDirectory, MERGE_RULES_CONFIG_FILE);

            return CloudConfigFolder.GetOrganizationFilePathFromBasePath(
                mBaseDirectory, orgId, MERGE_RULES_CONFIG_FILE);
        }

        const string MERGE_RULES_CONFIG_FILE = "mergerules.conf";
        readonly IGetOrganizationId mGetOrganizationId;
        readonly string mBaseDirectory;
        readonly ILockPerOrganization mStoreLock;

        static readonly ILog mLog = LogManager.GetLogger("StoreMergeRulesLocally");
    }
}
