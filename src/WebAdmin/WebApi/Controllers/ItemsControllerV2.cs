/*
 * Serves one item or a search under a path at the head changeset of a branch picked by numeric id,
 * on the v2 organization route. Unlike v1, it neither authenticates nor resolves the repository
 * itself; it reads the user and the repository id from HTTP context storage. It then looks up the
 * branch and passes its head changeset to the items query as the name, with type "changeset".
 * Search and single-item results take the same shapes as in v1.
 */
using System;
using System.Linq;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v2")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ItemsControllerV2 : ControllerBase
    {
        public ItemsControllerV2(
            IItemsQuery itemsQuery,
            IBranchesQuery branchesQuery)
        {
            mItemsQuery = itemsQuery;
            mBranchesQuery = branchesQuery;
        }

        [HttpGet("organizations/{orgName}/repositories/{repoName}/branches/{branchId}/items/{path}")]
        [ProducesResponseType(typeof(Models.ItemModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(Models.ErrorResponse))]
        public IActionResult Get(
            [FromRoute(Name = "orgName")] string orgName,
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "branchId")] long branchId,
            [FromRoute(Name = "path")] string path,
            [FromQuery(Name = "search")] string[] search,
            [FromQuery(Name = "offset")] int offset = 0,
            [FromQuery(Name = "limit")] int limit = int.MaxValue,
            [FromQuery(Name = "childrenOffset")] int childrenOffset = 0,
            [FromQuery(Name = "childrenLimit")] int childrenLimit = int.MaxValue,
            [FromQuery(Name = "includeFields")] string includeFields = "")
        {
            // The {path} segment cannot contain a slash, so nested paths come encoded. The path
            // binder (DecodePathStringsBinder) has decoded them once already, so "src%2Fa.cs"
            // arrives as "src/a.cs" and then becomes "/src/a.cs".
            if (!path.StartsWith("/"))
                path = '/' + path;

            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                HttpContext);

            // The user and repository id come from HTTP context storage rather than from
            // authentication in this action.
            Codice.CM.Common.SEID user = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            Codice.CM.Common.RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // The branch is looked up by its numeric id; a branch that is not found gives 404.
            Models.BranchModel branchObj = mBranchesQuery.GetBranch(
                orgName, repId, branchId, false, false, user, methodCall);

            if (branchObj == null)
                return NotFound();

            // The head changeset is formatted as its decimal text, for example 42 becomes "42", so
            // the items query gets the same inputs as a v1 route with type "changeset" and name
            // "42".
            string cs = branchObj.HeadChangeset.ToString();

            bool linkLocks = includeFields != null && includeFields.Contains("locks");

            if (search != null && search.Length > 0)
            {
                // Terms are URL-decoded once more before the search, yet the dictionary below is
                // keyed by the undecoded terms, so "a%20b" is searched as "a b" but keyed as
                // "a%20b".
                string[] rawSearch = search.Select(WebUtility.UrlDecode).ToArray();

                var result = mItemsQuery.Search(
                    orgName, repoName, repId, cs, "changeset", path, rawSearch,
                    offset, limit,
                    user, methodCall,
                    childrenOffset, childrenLimit,
                    linkLocks);

                // With one term a negative total means not found; otherwise the term's list and
                // total are returned.
                if (result.Length == 1)
                {
                    var item = result.First();

                    if (item.Total < 0)
                        return NotFound();

                    return Ok(new ModelWithTotal<Models.ItemModel>(item.List, item.Total));
                }

                var dictionaryList = new System.Collections.Generic.Dictionary<string, ModelWithTotal<Models.ItemModel>>();

                // Results are matched to terms by position; a repeated term makes Add throw, and
                // this action has no catch to turn that into an error response.
                for (int i = 0; i < search.Length; i++)
                    dictionaryList.Add(search[i], new ModelWithTotal<Models.ItemModel>(result[i].List, result[i].Total));

                return Ok(dictionaryList);
            }

            // Without search terms, only childrenOffset and childrenLimit take effect; offset and
            // limit are unused.
            Models.ItemModel itemModel = mItemsQuery.Get(
                orgName, repoName, repId, cs, "changeset", path, user, methodCall,
                childrenOffset, childrenLimit,
                linkLocks);

            if (itemModel == null)
                return NotFound();

            return Ok(itemModel);
        }

        readonly IItemsQuery mItemsQuery;
        readonly IBranchesQuery mBranchesQuery;
    }
}
