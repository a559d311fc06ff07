/*
 * Serves the version 1 trigger endpoints of the cloud API and holds the trigger logic in
 * TriggersControl, which TriggersControllerV2 also calls. Each TriggersController action does the
 * same steps in order: log the request, reject an invalid model state, read the Plastic method
 * call from the HTTP context, check the caller's authentication for the organization, and only
 * then call the matching TriggersControl method with a null SEID. TriggersControl turns
 * ITriggersQuery results into response models: a null trigger or a false result becomes an
 * ApiError, and batch methods collect per-item results instead of stopping at the first failure.
 * Every error, including caught exceptions, goes back as a body through Json(...), with no error
 * status code set.
 */
using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Server;

using WebAdmin.CloudApi.Controllers.Triggers;
using WebAdmin.CloudApi.Models;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.CloudApi.Models.Requests;

namespace WebAdmin.CloudApi.Controllers
{
    /// <summary>
    /// Stateless helpers. Every method receives the query object, method call and SEID from its
    /// caller, so the calling controller decides how authentication is done and where the SEID
    /// comes from.
    /// </summary>
    public static class TriggersControl
    {
        /// <summary>
        /// Wraps the query's trigger list for the organization and repository type in a response
        /// without filtering or checking it.
        /// </summary>
        internal static OrganizationTriggersResponse GetAll(
            string organization,
            Codice.CM.Common.RepositoryType repositoryType,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            return new OrganizationTriggersResponse()
            {
                Triggers = triggersQuery.GetAll(organization, repositoryType, methodCall, seid)
            };
        }
        internal static OrganizationSingleTriggerResponse GetOne(
            string organization,
            long id,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            var trigger = triggersQuery.GetOne(organization, id, methodCall, seid);
            // A null trigger is treated as not found. The response then carries only the error and
            // leaves Trigger unset.
            if (trigger == null)
            {
                return new OrganizationSingleTriggerResponse()
                {
                    Error = new ErrorResponse("ApiError", $"Unable to find trigger with ID {id}").Error
                };
            }
            return new OrganizationSingleTriggerResponse() { Trigger = trigger };
        }

        internal static ErrorResponse Edit(
            string organization,
            long triggerId,
            EditTriggerRequest editRequest,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            // The path is validated before the edit is attempted, so an invalid path never reaches
            // Edit, and the validator's own message is passed back.
            if (!triggersQuery.TryValidateWebtriggerPath(editRequest.Path, out string error))
            {
                return new ErrorResponse("ApiError", error);
            }

            // A false result from Edit is reported as not found, since that is the only failure
            // Edit signals apart from throwing.
            if (!triggersQuery.Edit(
                    organization,
                    triggerId,
                    editRequest,
                    methodCall,
                    seid))
            {
                return new ErrorResponse("ApiError", $"Trigger with ID {triggerId} not found");
            }

            // An ErrorResponse built with no arguments is the success result for edits, and
            // DeleteOne uses the same convention.
            return new ErrorResponse();
        }

        internal static OrganizationSingleTriggerResponse CreateTrigger(
            string organization,
            CreateTriggerRequest newTrigger,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            // Null or empty paths are rejected here, before the validator is called, so on this
            // route the validator only sees non-empty paths.
            if (string.IsNullOrEmpty(newTrigger.Path))
            {
                return new OrganizationSingleTriggerResponse()
                {
                    Error = new ErrorResponse("ApiError", $"Invalid empty webtrigger path.").Error
                };
            }

            if (!triggersQuery.TryValidateWebtriggerPath(newTrigger.Path, out string error))
            {
                return new OrganizationSingleTriggerResponse()
                {
                    Error = new ErrorResponse("ApiError", error).Error
                };
            }

            // A null result from Create is reported as an error that quotes the requested trigger
            // name.
            var trigger = triggersQuery.Create(organization, newTrigger, methodCall, seid);
            if (trigger == null)
            {
                return new OrganizationSingleTriggerResponse()
                {
                    Error = new ErrorResponse("ApiError", $"Unable to create new trigger with Name {newTrigger.Name}").Error
                };
            }
            return new OrganizationSingleTriggerResponse()
            {
                Trigger = trigger
            };
        }

        /// <summary>
        /// Creates one trigger for each distinct type in the request, all sharing the request's
        /// filter, name, path and repository type. It never stops early: each result lands in
        /// either Entities or Failures, so a batch can partly succeed.
        /// </summary>
        internal static BatchResponse CreateMany(
            string organization,
            ManyTriggerRequest request,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            BatchResponse result = new BatchResponse();
            // Duplicates are removed first so that a repeated type is not attempted twice. For
            // example, types {A, B, A} give two CreateTrigger calls, for A and then B.
            var distinctTypes = request.Types.Distinct().ToArray();

            foreach (var type in distinctTypes)
            {
                var response = CreateTrigger(
                    organization,
                    new CreateTriggerRequest()
                    {
                        Filter = request.Filter,
                        Name = request.Name,
                        Path = request.Path,
                        Type = type,
                        RepositoryType = request.RepositoryType
                    },
                    triggersQuery,
                    methodCall,
                    seid);

                // The error fields are copied into a new ErrorResponse because Failures holds
                // ErrorResponse objects, while the single-trigger response holds only the fields.
                if (response.Error != null)
                {
                    result.Failures.Add(
                        new ErrorResponse(response.Error.ErrorCode,response.Error.Message));

                    continue;
                }

                result.Entities.Add(response.Trigger);
            }

            return result;
        }

        internal static ErrorResponse DeleteOne(
            string organization,
            long triggerId,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            // Delete signals a missing trigger by returning false rather than throwing, and that
            // case becomes a not-found error here.
            if (!triggersQuery.Delete(organization, triggerId, methodCall, seid))
            {
                return new ErrorResponse("ApiError", $"Trigger with ID {triggerId} not found");
            }
            return new ErrorResponse();
        }

        /// <summary>
        /// Deletes each id in turn and adds nothing to Entities. Only ids whose deletion throws are
        /// reported, each as a failure holding the exception message rather than the id.
        /// </summary>
        internal static BatchResponse DeleteMany(
            string organization,
            long[] ids,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid)
        {
            BatchResponse result = new BatchResponse();

            foreach (var id in ids)
            {
                // Catching the exception for each id separately keeps one failing deletion from
                // aborting the rest of the batch.
                try
                {
                    triggersQuery.DeleteByFilterAndPath(organization, id, methodCall, seid);
                }
                catch (Exception ex)
                {
                    result.Failures.Add(new ErrorResponse("ApiError", ex.Message));
                }
            }

            return result;
        }
   }

    /// <summary>
    /// Version 1 controller. It checks authorization inside each action through
    /// IAuthenticatePlasticCloudRequest rather than through attributes, and it passes a null SEID
    /// to TriggersControl.
    /// </summary>
    [Area("CloudApi")]
    public class TriggersController : Controller
    {
        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly ITriggersQuery mTriggersQuery;

        public TriggersController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            ITriggersQuery triggersQuery)
        {
            mRequestAuthentication = requestAuthentication;
            mTriggersQuery = triggersQuery;
        }

        /// <summary>
        /// Lists the organization's triggers for a repository type. The type is parsed only after
        /// authentication succeeds, and when the query omits it, the null value goes to
        /// ParseRepositoryType as is.
        /// </summary>
        [HttpGet]
        public IActionResult GetAll(
            [FromRoute] string organization,
            [FromQuery] string repositoryType = null)
        {
            CloudApiLog.Request(organization, "GetAllTriggers");
            try
            {
                if (!ModelState.IsValid)
                {
                    return Json(new ErrorResponse("InvalidInput", "Invalid request"));
                }

                // The method call is read from the HTTP context before authentication because the
                // authentication check takes it as an argument.
                var methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                // A failed check returns an Unauthorized error body rather than an HTTP 401
                // status.
                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext,
                        organization,
                        methodCall))
                {
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));
                }

                if (!ParseRepositoryType.TryParse(repositoryType, out RepositoryType parsedRepositoryType))
                {
                    return Json(new ErrorResponse("InvalidInput", $"Invalid repositoryType {repositoryType}"));
                }

                // The SEID argument is null on every version 1 route, whereas version 2 supplies
                // one read from the HTTP context.
                return Json(TriggersControl.GetAll(
                    organization,
                    parsedRepositoryType,
                    mTriggersQuery,
                    methodCall,
                    null));
            }
            catch (Exception ex)
            {
                // Any exception, including one from authentication or the query, is logged and
                // returned as an ApiError body that holds its message.
                CloudApiLog.Exception(ex, "GetAll");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        /// <summary>
        /// A missing id does not raise an exception: TriggersControl.GetOne returns a response
        /// whose Error is set.
        /// </summary>
        [HttpGet]
        public IActionResult GetOne(
            [FromRoute] string organization,
            [FromRoute] long id)
        {
            CloudApiLog.Request(organization, "GetOneTrigger");
            try
            {
                if (!ModelState.IsValid)
                {
                    return Json(new ErrorResponse("InvalidInput", "Invalid request"));
                }

                var methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext,
                        organization,
                        methodCall))
                {
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));
                }

                return Json(TriggersControl.GetOne(
                    organization,
                    id,
                    mTriggersQuery,
                    methodCall,
                    null));
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "GetOne");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }

        }

        /// <summary>
        /// Partially updates one trigger. The new path is validated before Edit is called, and
        /// success comes back as an ErrorResponse body built with no arguments.
        /// </summary>
        [HttpPatch]
        public IActionResult Edit(
            [FromRoute] string organization,
            [FromRoute] long triggerId,
            [FromBody] EditTriggerRequest editRequest)
        {
            CloudApiLog.Request(organization, "EditTrigger");
            try
            {
                if (!ModelState.IsValid)
                {
                    return Json(new ErrorResponse("InvalidInput", "Invalid request"));
                }

                var methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext,
                        organization,
                        methodCall))
                {
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));
                }

                return Json(TriggersControl.Edit(
                    organization,
                    triggerId,
                    editRequest,
                    mTriggersQuery,
                    methodCall,
                    null));
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "GetOrganizationMergeRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        /// <summary>
        /// Deletes a single trigger. A missing id is reported as an ApiError body, not as a
        /// not-found status.
        /// </summary>
        [HttpDelete]
        public IActionResult DeleteOne(
            [FromRoute] string organization,
            [FromRoute] long id)
        {
            CloudApiLog.Request(organization, "DeleteOneTrigger");
            try
            {
                if (!ModelState.IsValid)
                {
                    return Json(new ErrorResponse("InvalidInput", "Invalid request"));
                }

                var methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext,
                        organization,
                        methodCall))
                {
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));
                }

                return Json(TriggersControl.DeleteOne(
                    organization,
                    id,
                    mTriggersQuery,
                    methodCall,
                    null));
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "DeleteOne");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        /// <summary>
        /// Creates one trigger from the request body. Empty and invalid paths are rejected inside
        /// TriggersControl before Create is called.
        /// </summary>
        [HttpPost]
        public IActionResult CreateTrigger(
            [FromRoute] string organization,
            [FromBody] CreateTriggerRequest request)
        {
            CloudApiLog.Request(organization, "CreateTrigger");
            try
            {
                if (!ModelState.IsValid)
                {
                    return Json(new ErrorResponse("InvalidInput", "Invalid request"));
                }

                var methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext,
                        organization,
                        methodCall))
                {
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));
                }

                return Json(TriggersControl.CreateTrigger(
                    organization,
                    request,
                    mTriggersQuery,
                    methodCall,
                    null));
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "CreateTrigger");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }
    }
}
