/*
 * Static helpers that read and write an organization's lock rules through the lock rule storage
 * service, converting the organization name to its id on each call. Reading merges the stored
 * rules, keyed by repository name, with the VCS repositories reported by the repositories query.
 * This way each listed repository appears once, whether or not it has rules. The entry under the
 * key "*" holds the organization-wide rules, and the controller writes global rules to that same
 * key.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Lock;

using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.CloudApi.Controllers
{
    public static class LockRulesControl
    {
        internal static OrganizationLockRulesResponse GetOrganizationRules(
            string organization,
            IRepositoriesQuery repositoriesQuery,
            PlasticMethodCall methodCall)
        {
            List<OrganizationLockRulesResponse.Repository> repositories =
                new List<OrganizationLockRulesResponse.Repository>();

            Dictionary<string, LockRulesFile.Entry> allRepositoriesRules =
                GetLockRulesStorage().GetAllRepositoriesRules(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization));

            // The query's repository list decides the output. Stored entries whose names the query
            // does not return, including "*", are left out of the per-repository list.
            foreach (var repository in repositoriesQuery.GetAllRepositoryInfo(
                         organization, RepositoryType.VCS, methodCall))
            {
                LockRulesFile.Entry entry;
                // This stays null for a repository without a stored entry, so the response tells
                // "no rules" apart from empty rules.
                string rules = null;

                if (allRepositoriesRules.TryGetValue(repository.Name, out entry))
                    rules = entry.Rules;

                repositories.Add(new OrganizationLockRulesResponse.Repository
                {
                    Name = repository.Name,
                    Rules = rules,
                });
            }

            // Global rules default to an empty string, not null, when no "*" entry exists.
            string globalRules = string.Empty;
            LockRulesFile.Entry globalEntry;
            if (allRepositoriesRules.TryGetValue("*", out globalEntry))
                globalRules = globalEntry.Rules;

            return new OrganizationLockRulesResponse
            {
                GlobalRules = globalRules,
                OrganizationName = organization,
                Repositories = repositories,
            };
        }

        internal static void SetRepositoryRules(string organization, string repName, string rules)
        {
            GetLockRulesStorage().SetRules(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organization), repName, rules);
        }

        /// <summary>
        /// Hands the whole repository-to-rules dictionary to storage in a single SetAllRules call,
        /// instead of one SetRules call per repository.
        /// </summary>
        internal static void SetOrganizationRules(
            string organization, Dictionary<string, string> lockRulesByRepo)
        {
            GetLockRulesStorage().SetAllRules(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organization), lockRulesByRepo);
        }

        static LockRuleStorage GetLockRulesStorage()
        {
            return StoreLockRulesService.Get();
        }
    }
}
