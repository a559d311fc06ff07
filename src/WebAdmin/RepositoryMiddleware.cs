using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using PlasticPipe.Server;
using Codice.CM.Common;

using WebAdmin.WebApi.Controllers;

namespace WebAdmin
{
    /// <summary>
    /// Resolves the "repoName" route value to a repository id and stores it in the HttpContext for
    /// later stages.
    /// </summary>
    internal class RepositoryMiddleware
    {
        public RepositoryMiddleware(RequestDelegate next)
        {
            mNext = next;
        }

        public async Task Invoke(HttpContext httpContext, IRepositoriesQuery repositoriesQuery)
        {
            var hasRepository = httpContext.Request.RouteValues.ContainsKey("repoName");
            if (!hasRepository)
            {
                await mNext(httpContext);
                return;
            }

            // The result is ignored. A route without an organization key queries with an empty
            // organization name.
            GetOrganizationNameFromRoute.TryGet(httpContext.Request.RouteValues, out string organizationName);

            // Since WebApi supports a route with special characters (when fetching for it the value is send encoded),
            // we have to get the raw value from the path and explictly URL decode for entities queries.
            string repositoryName = DecodePathStrings.GetRouteValue(httpContext, "repoName") ?? string.Empty;

            // Reads the method call and SEID that earlier pipeline stages stored in the context.
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(httpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(httpContext);

            RepId repId = repositoriesQuery.GetId(organizationName, repositoryName, seid, methodCall);

            // An unknown repository stops the request with an exception, so the next handler never
            // runs.
            if (repId.Equals(RepId.Invalid))
                throw new CmException("REP_NOT_FOUND", repositoryName);

            PlasticRepIdHttpContextStorage.SetRepId(repId, httpContext);
            await mNext(httpContext);
        }

        private readonly RequestDelegate mNext;
    }
}
