/*
 * Declares reading, updating and deleting the lock rules of an organization; Delete also takes a
 * repository name. Each member takes the user SEID and the PlasticMethodCall.
 */
using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface ILockRulesQuery
    {
        LockOrganizationsRulesModel GetOrganizationLockRule(
            string orgName,
            SEID user,
            PlasticMethodCall methodCall);

        void UpdateLockRules(
            string orgName,
            LockRuleModel lockRuleModel,
            SEID user,
            PlasticMethodCall methodCall);

        void Delete(string orgName, string repositoryName, SEID user, PlasticMethodCall methodCall);
    }
}
