/*
 * Static wrappers over the merge rule storage service, scoped by organization name, each fetching
 * the service on every call. GetRules and GetAll read the same stored array, and GetRules also
 * wraps it with the organization name. GetOne filters that array by id. DeleteOne reports success
 * only when storage returns no failed ids, while DeleteMany hands those failed ids back.
 */
using System.Linq;

using Codice.CM.Server.MergeRules;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public static class MergeRulesControl
    {
        internal static OrganizationMergeRulesResponse GetRules(string organization)
        {
            MergeRule[] mergeRules = StoreMergeRulesService.Get().Read(organization);

            return new OrganizationMergeRulesResponse
            {
                OrganizationName = organization, MergeRules = mergeRules
            };
        }

        internal static void SaveRules(string organization, MergeRule[] rules)
        {
            StoreMergeRulesService.Get().Save(organization, rules);
        }

        internal static MergeRule GetOne(string organization, int id)
        {
            MergeRule[] allMergeRules = StoreMergeRulesService.Get().Read(organization);
            // Reads every rule and scans them in order. It returns null when no id matches, and
            // the first match when several share the id.
            return allMergeRules.FirstOrDefault(rule => rule.Id == id);
        }

        internal static MergeRule[] GetAll(string organization)
        {
            return StoreMergeRulesService.Get().Read(organization);
        }

        internal static bool Edit(string organization, int id, MergeRule mergeRule)
        {
            return StoreMergeRulesService.Get().Edit(organization, id, mergeRule);
        }

        internal static MergeRule Create(string organization, MergeRule mergeRule)
        {
            return StoreMergeRulesService.Get().Create(organization, mergeRule);
        }

        internal static bool DeleteOne(string organization, int id)
        {
            // A single id is wrapped in an array, so an empty failed-id array means it was
            // deleted.
            int[] failedIds = StoreMergeRulesService.Get().Delete(organization, new int[] { id });

            return failedIds.Length == 0;
        }

        internal static int[] DeleteMany(string organization, int[] ids)
        {
            return StoreMergeRulesService.Get().Delete(organization, ids);
        }
    }
}
