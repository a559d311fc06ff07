/*
 * Exposes an authorized JSON endpoint under an organization's repository that hides branches on
 * POST and unhides them on DELETE. Each action reads the method call, SEID and repository id from
 * the HTTP context, then passes them to the injected branches query with the route's organization
 * name and the body's branch ids. It answers 204 with no body.
 */
using Codice.CM.Common;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/hidden-branches")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class HiddenBranchesControllerV2 : ControllerBase
    {
        public HiddenBranchesControllerV2(IBranchesQuery branchesQuery)
        {
            mBranchesQuery = branchesQuery;
        }

        [HttpPost]
        [ProducesResponseType(204)]
        public IActionResult HideBranches(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] HiddenBranchesRequest hiddenBranchesRequest)
        {
            // The method call, SEID and repository id are read from HttpContext rather than from
            // the route, and the repository id is looked up by the route's repoName.
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            mBranchesQuery.HideBranches(orgName, repId, hiddenBranchesRequest.BranchIds, seid, plasticMethodCall);

            return NoContent();
        }

        /// <summary>
        /// Uses the same route and body as HideBranches; only the HTTP verb and the query method
        /// called differ.
        /// </summary>
        [HttpDelete]
        [ProducesResponseType(204)]
        public IActionResult UnhideBranches(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] HiddenBranchesRequest hiddenBranchesRequest)
        {
            PlasticMethodCall plasticMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            mBranchesQuery.UnhideBranches(orgName, repId, hiddenBranchesRequest.BranchIds, seid, plasticMethodCall);

            return NoContent();
        }

        readonly IBranchesQuery mBranchesQuery;
    }
}
