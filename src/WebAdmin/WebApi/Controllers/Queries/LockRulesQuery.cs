/*
 * Reads and writes an organization's lock rules, which the storage keys by repository name, with
 * "*" standing for the organization-wide entry. GetOrganizationLockRule loads all stored entries
 * once, lists Project and VCS repositories, and emits a model only for repositories that have an
 * entry, while the "*" entry fills the organization-level fields. UpdateLockRules and Delete each
 * check the configlocks permission under organization authentication before touching
 * LockRuleStorage.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Lock;
using static Codice.CM.Server.Lock.LockRulesFile;
using Codice.Utils;

using PlasticPipe.Server;

using SecurityManager;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal class LockRulesQuery : ILockRulesQuery
    {
        public LockOrganizationsRulesModel GetOrganizationLockRule(
        string orgName, SEID user, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            string clientMachine = CmEnvironment.MachineName;
            // Fetched once and reused for both repository kinds and for the organization-level
            // entry.
            Dictionary<string, Entry> allOrgReposRules = GetLockRulesStorage().GetAllRepositoriesRules(orgId);

            // List Repositories of Type Project
            RepositoryInfo[] projects = AuthenticatedCall.RunForOrganization(orgName, user, methodCall, () =>
            {
                return GetRepositoryHandler().GetRepositoryList(orgId, RepositoryType.Project, user, clientMachine);
            });

            var lockRuleModels = new List<LockRuleModel>();
            // Projects are added before VCS repositories, each in the order the handler returns
            // them. Repositories without an entry are skipped, and stored entries whose names
            // match neither list, apart from "*", are not reported.
            AddLockRulesFromRepositoryInfoList(projects, allOrgReposRules, lockRuleModels);

            // List Repositories of Type VCS
            RepositoryInfo[] vcses = AuthenticatedCall.RunForOrganization(orgName, user, methodCall, () =>
            {
                return GetRepositoryHandler().GetRepositoryList(orgId, RepositoryType.VCS, user, clientMachine);
            });
            AddLockRulesFromRepositoryInfoList(vcses, allOrgReposRules, lockRuleModels);

            // Add Organization Level rules
            allOrgReposRules.TryGetValue("*", out Entry orgEntry);
            // When there is no "*" entry, orgEntry is null, which yields empty rules text, an
            // empty destination branch and null excluded and destination branch lists.
            return new LockOrganizationsRulesModel(orgName, orgEntry?.Rules ?? "", GetDestinationBranch(orgEntry), orgEntry?.ExcludedBranches, lockRuleModels, orgEntry?.DestinationBranches);
        }
        public void UpdateLockRules(
            string orgName, LockRuleModel lockRuleModel,
            SEID user, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            bool hasPermission = AuthenticatedCall.RunForOrganization(orgName, user, methodCall, () =>
            {
                return GetSecurityHandler().CheckPermission(
                    orgId, new RepositoryServerInfo(), user, Permissions.configlocks,
                    Constants.IMPLICIT_TRANSACTION, user, CmEnvironment.MachineName);
            });

            if (!hasPermission)
            {
                throw SecurityHandler.NewSecurityAclException(
                    new SOTRepositoryServer(),
                    Permissions.configlocks.ToString());
            }

            // A blank or whitespace-only name maps to "*", so an update without a repository name
            // writes the organization-wide rules.
            string resourceName = string.IsNullOrWhiteSpace(lockRuleModel.Name) ? "*" : lockRuleModel.Name;
            // OverrideOrganizationRules is nullable, and only an explicit true stores the no-rules
            // override and skips writing rules.
            if (lockRuleModel.OverrideOrganizationRules == true)
            {
                GetLockRulesStorage().SetNoRulesOverride(orgId, resourceName);
                return;
            }
            // A non-null TargetBranch wins over DestinationBranches. For example, TargetBranch
            // "main" with DestinationBranches [a, b] stores ["main"], and both being null stores
            // an empty list.
            List<string> destinationBranches = lockRuleModel.TargetBranch == null ? lockRuleModel.DestinationBranches ?? new List<string>() : new List<string> { lockRuleModel.TargetBranch };
            GetLockRulesStorage().SetRules(orgId, resourceName, lockRuleModel.Rules, lockRuleModel.ExcludedBranches, destinationBranches);
        }
        public void Delete(
            string orgName, string repositoryName,
            SEID user, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), orgName);
            bool hasPermission = AuthenticatedCall.RunForOrganization(orgName, user, methodCall, () =>
            {
                return GetSecurityHandler().CheckPermission(
                    orgId, new RepositoryServerInfo(), user, Permissions.configlocks,
                    Constants.IMPLICIT_TRANSACTION, user, CmEnvironment.MachineName);
            });

            if (!hasPermission)
            {
                throw SecurityHandler.NewSecurityAclException(
                    new SOTRepositoryServer(),
                    Permissions.configlocks.ToString());
            }

            // Uses IsNullOrEmpty, unlike UpdateLockRules' IsNullOrWhiteSpace, so a whitespace-only
            // name is passed through as it is rather than becoming "*".
            GetLockRulesStorage().Delete(orgId, string.IsNullOrEmpty(repositoryName) ? "*" : repositoryName);
        }

        /// <summary>
        /// Exposes only the first destination branch and returns an empty string when the entry or
        /// its list is missing or empty.
        /// </summary>
        private static string GetDestinationBranch(Entry entry)
        {
            if (entry == null || entry.DestinationBranches == null || entry.DestinationBranches.Count == 0)
            {
                return string.Empty;
            }
            return entry.DestinationBranches[0];
        }

        private static void AddLockRulesFromRepositoryInfoList(
            RepositoryInfo[] repositories,
            Dictionary<string, Entry> allOrgReposRules,
            List<LockRuleModel> lockRuleModels)
        {
            foreach (RepositoryInfo repository in repositories)
            {
                if (allOrgReposRules.TryGetValue(repository.Name, out Entry rules))
                {
                    // The override flag is true when the stored rules text is blank and null
                    // otherwise, so an empty rule set is reported as overriding the organization
                    // rules.
                    lockRuleModels.Add(
                    new LockRuleModel(
                            repository.Name,
                            rules.Rules,
                            GetDestinationBranch(rules),
                            rules.ExcludedBranches,
                            rules.DestinationBranches,
                            repository.Type,
                            string.IsNullOrWhiteSpace(rules.Rules) ? true : null));
                }
            }
        }

        private static LockRuleStorage GetLockRulesStorage()
        {
            return StoreLockRulesService.Get();
        }

        private static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");
        }

        private static IServerSecurityHandler GetSecurityHandler()
        {
            return (IServerSecurityHandler)ServiceGarage.Get().FindExternalService("SecurityHandler");
        }
    }
}
