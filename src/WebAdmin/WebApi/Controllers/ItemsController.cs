/*
 * Lists or searches the items under a path at a repository object picked by type and name, and
 * counts the items in a folder, over v1 routes. Both handlers normalize the path, authenticate,
 * resolve the repository and then call the items query, passing type and name through untouched.
 * Any exception thrown inside a handler is turned into an error response by Errors. Searching with
 * one term returns that term's list and total, several terms return a dictionary keyed by term,
 * and no terms return a single item model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ItemsController : ControllerBase
    {
        public ItemsController(
            IRepositoriesQuery repositoriesQuery,
            IItemsQuery itemsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mItemsQuery = itemsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet("repos/{repoName}/{type}/{name}/items/{path?}")]
        [ProducesResponseType(typeof(ItemModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "name")] string name,
            [FromRoute(Name = "type")] string type,
            [FromRoute(Name = "path")] string path = "")
        {
            // The route without an organization passes an empty organization, no search terms, the
            // full paging range from 0 to int.MaxValue and no include fields, so it always returns
            // a single item and never search results.
            return Get(
                string.Empty, repoName, name, type, Array.Empty<string>(), path, 0, int.MaxValue, 0, int.MaxValue, "");
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/{type}/{name}/items/{path?}")]
        [ProducesResponseType(typeof(ItemModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute(Name = "orgName")] string orgName,
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "name")] string name,
            [FromRoute(Name = "type")] string type,
            [FromQuery(Name = "search")] string[] search,
            [FromRoute(Name = "path")] string path = "",
            [FromQuery(Name = "offset")] int offset = 0,
            [FromQuery(Name = "limit")] int limit = int.MaxValue,
            [FromQuery(Name = "childrenOffset")] int childrenOffset = 0,
            [FromQuery(Name = "childrenLimit")] int childrenLimit = int.MaxValue,
            [FromQuery(Name = "includeFields")] string includeFields = "")
        {
            try
            {
                // Runs inside the try, so a failure while normalizing is also turned into an error
                // response.
                path = NormalizePath(path);

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    HttpContext);

                SEID user = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(orgName, repoName, user, methodCall);
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // includeFields is tested by substring, so "name,locks" turns lock linking on, as
                // does any value that contains the text "locks".
                bool linkLocks = includeFields != null && includeFields.Contains("locks");

                if (search != null && search.Length > 0)
                {
                    var result = mItemsQuery.Search(
                        orgName, repoName, repId, name, type, path, search,
                        offset, limit,
                        user, methodCall,
                        childrenOffset, childrenLimit,
                        linkLocks);

                    // With one term a negative total means not found; for example search=foo with
                    // total -1 gives 404, while total 3 gives its list with 3.
                    if (result.Length == 1)
                    {
                        var item = result.First();

                        if (item.Total < 0)
                            return NotFound();

                        return Ok(new ModelWithTotal<ItemModel>(item.List, item.Total));
                    }

                    // Results are matched to terms by position, so result[i] belongs to search[i];
                    // a repeated term makes Add throw, and the catch turns that into an error
                    // response. Negative totals are kept here without a 404.
                    var dictionaryList = new Dictionary<string, ModelWithTotal<ItemModel>>();

                    for (int i = 0; i < search.Length; i++)
                        dictionaryList.Add(search[i], new ModelWithTotal<ItemModel>(result[i].List, result[i].Total));

                    return Ok(dictionaryList);
                }

                // Without search terms, childrenOffset and childrenLimit still page the children
                // of the item, while offset and limit are unused.
                ItemModel itemModel = mItemsQuery.Get(
                    orgName, repoName, repId, name, type, path, user, methodCall,
                    childrenOffset, childrenLimit,
                    linkLocks);

                if (itemModel == null)
                    return NotFound();

                return Ok(itemModel);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// One action serves both routes; on the route without an organization no orgName value is
        /// bound from the route.
        /// </summary>
        [HttpGet("repos/{repoName}/{type}/{name}/folder-info/{path?}")]
        [HttpGet("organizations/{orgName}/repos/{repoName}/{type}/{name}/folder-info/{path?}")]
        [ProducesResponseType(typeof(ItemCountModel), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Count(
            [FromRoute(Name = "orgName")] string orgName,
            [FromRoute(Name = "repoName")] string repoName,
            [FromRoute(Name = "name")] string name,
            [FromRoute(Name = "type")] string type,
            [FromRoute(Name = "path")] string path = "",
            [FromQuery(Name = "recursive")] bool recursive = false)
        {
            try
            {
                path = NormalizePath(path);

                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    HttpContext);

                SEID user = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(orgName, repoName, user, methodCall);
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The recursive flag is forwarded as is; a null count result is mapped to 404.
                ItemCountModel result = mItemsQuery.Count(
                    orgName, repoName, repId, name, type, path, recursive, user, methodCall);
                if (result == null)
                    return NotFound();

                return Ok(result);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Adds a leading slash only when missing: "a/b" becomes "/a/b" and "/a/b" stays as is.
        /// </summary>
        static string NormalizePath(string path)
        {
            if (!path.StartsWith("/"))
                return '/' + path;
            return path;
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IItemsQuery mItemsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
