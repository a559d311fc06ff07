/*
 * Exposes organization-scoped HTTP endpoints for lock rules: read an organization's rules, update
 * a rule and delete a rule either for the organization as a whole or for one repository. Each
 * action takes the PlasticMethodCall and session id from HttpContext storage and forwards them,
 * with the organization name, to ILockRulesQuery. The update endpoint checks one consistency rule
 * on the body before any backend call.
 */
using Codice.Client.Common;
using Codice.CM.Common;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/lock-rules")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class LockRulesControllerV2 : ControllerBase
    {
        public LockRulesControllerV2(ILockRulesQuery lockRulesQuery)
        {
            mLockRulesQuery = lockRulesQuery;
        }

        [HttpGet]
        [ProducesResponseType(typeof(LockOrganizationsRulesModel), 200)]
        public IActionResult GetOrganizationLockRules(string orgName)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            LockOrganizationsRulesModel model = mLockRulesQuery
                .GetOrganizationLockRule(orgName, seid, plasticCall);

            return Ok(model);
        }

        [HttpPost]
        [ProducesResponseType(typeof(LockRuleModel), 200)]
        [ProducesResponseType(400)]
        public IActionResult UpdateLockRule(string orgName, [FromBody] LockRuleModel lockRuleModel)
        {
            // Override and non-empty rules contradict each other, so the request is rejected with
            // 400 before the query is reached; whitespace-only rules count as empty.
            if (lockRuleModel.OverrideOrganizationRules == true
                && !string.IsNullOrWhiteSpace(lockRuleModel.Rules))
            {
                return BuildProblemResult.FromBadRequestMessage(
                    "Rules must be empty when 'overrideOrganizationRules' is true: the override replaces the organization rules with no rules at all.");
            }

            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            mLockRulesQuery.UpdateLockRules(orgName, lockRuleModel, seid, plasticCall);
            // Echoes the posted model as the response instead of reading the stored rule back.
            return Ok(lockRuleModel);
        }

        [HttpDelete]
        [ProducesResponseType(204)]
        public IActionResult DeleteRepositoryLockRule(string orgName)
        {
            // The route without a repository forwards with an empty repository name to the shared
            // delete action.
            return DeleteLockRule(orgName, string.Empty);
        }

        /// <summary>
        /// The catch-all parameter captures the rest of the path, so a repository name that
        /// contains slashes still arrives as one value.
        /// </summary>
        [HttpDelete("{*repositoryName}")]
        [ProducesResponseType(204)]
        public IActionResult DeleteLockRule(string orgName, string repositoryName)
        {
            PlasticMethodCall plasticCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            mLockRulesQuery.Delete(orgName, repositoryName, seid, plasticCall);
            return NoContent();
        }

        readonly ILockRulesQuery mLockRulesQuery;
    }
}
