/*
 * Lists every repository of an organization as JSON after authenticating the caller for that
 * organization with the PlasticMethodCall stored in HttpContext. An invalid model state, a
 * rejected token and exceptions each map to a response built by the Errors helpers.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class RepositoriesController
        : Controller
    {
        public RepositoriesController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticatePlasticCloudRequest authenticatePlasticCloudRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticatePlasticCloudRequest = authenticatePlasticCloudRequest;
        }

        [HttpGet]
        public IActionResult GetAll(
            [FromRoute] string organization = "")
        {
            CloudApiLog.Request(organization, "GetAllRepositories");

            try
            {
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mAuthenticatePlasticCloudRequest.FromContextForOrganization(HttpContext, organization, call))
                    return Errors.BuildInvalidApiTokenError();

                return Json(mRepositoriesQuery.GetAllRepositoryModelForOrganization(organization, call));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAuthenticatePlasticCloudRequest mAuthenticatePlasticCloudRequest;
    }
}
