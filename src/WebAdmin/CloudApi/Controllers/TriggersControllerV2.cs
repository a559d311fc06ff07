/*
 * Serves the version 2 trigger endpoints. Here authentication comes from the [Authorize]
 * attribute, and the SEID is read from the HTTP context instead of being checked in each action.
 * Listing, creation and deletion delegate to TriggersControl, but creation first checks the
 * request against the organization's existing triggers of the same repository type and answers
 * with 400, 404 or 409 results. Replacing a trigger runs its own validation, which deletes the
 * existing trigger once all checks pass, and then reuses the create path, which validates the
 * request a second time.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.CloudApi.Controllers.Triggers;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.CloudApi.Models.Requests;

namespace WebAdmin.CloudApi.Controllers
{
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/triggers")]
    [Produces("application/json")]
    [Consumes("application/json")]
    public class TriggersControllerV2 : Controller
    {
        readonly ITriggersQuery mTriggersQuery;

        public TriggersControllerV2(
            ITriggersQuery triggersQuery)
        {
            mTriggersQuery = triggersQuery;
        }

        /// <summary>
        /// Unlike version 1, an unparsable repository type yields a problem result from
        /// BuildProblemResult rather than a JSON error body.
        /// </summary>
        [HttpGet]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromQuery] string repositoryType = null)
        {
            var methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            var seid = PlasticSeidHttpContextStorage.GetSeid(HttpContext);

            if (!ParseRepositoryType.TryParse(repositoryType, out var parsedRepositoryType))
            {
                return BuildProblemResult.FromBadRequestMessage("Invalid repository type: " + repositoryType);
            }

            return Json(TriggersControl.GetAll(
                    orgName,
                    parsedRepositoryType,
                    mTriggersQuery,
                    methodCall,
                    seid));
        }

        /// <summary>
        /// Creates one trigger per distinct type only after the whole request passes validation, so
        /// a conflict with any existing trigger rejects the batch before anything is created.
        /// </summary>
        [HttpPost]
        public IActionResult CreateMany(
            [FromRoute] string orgName,
            [FromBody] ManyTriggerRequest request)
        {
            var methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            var seid = PlasticSeidHttpContextStorage.GetSeid(HttpContext);

            if (TryGetCreateManyValidationError(
                    orgName,
                    request,
                    mTriggersQuery,
                    methodCall,
                    seid,
                    out var validationErrorResult))
            {
                return validationErrorResult;
            }

            return Json(TriggersControl.CreateMany(
                    orgName,
                    request,
                    mTriggersQuery,
                    methodCall,
                    seid));
        }

        /// <summary>
        /// Deletes every id passed as a repeated id query value. The response is the batch result
        /// from TriggersControl, in which only deletions that throw appear as failures.
        /// </summary>
        [HttpDelete]
        public IActionResult DeleteMany(
            [FromRoute] string orgName,
            [FromQuery] long[] id)
        {
            var methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            var seid = PlasticSeidHttpContextStorage.GetSeid(HttpContext);

            return Json(TriggersControl.DeleteMany(
                    orgName,
                    id,
                    mTriggersQuery,
                    methodCall,
                    seid));
        }

        /// <summary>
        /// Replaces the trigger with this id by the triggers the body describes. The validation
        /// step deletes the existing trigger, so it is already gone when CreateMany runs, and a
        /// rejection or failure inside CreateMany leaves it deleted.
        /// </summary>
        [HttpPut("{id}")]
        public IActionResult ReplaceMany(
            [FromRoute] string orgName,
            [FromRoute] long id,
            [FromBody] ManyTriggerRequest request)
        {
            var methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            var seid = PlasticSeidHttpContextStorage.GetSeid(HttpContext);

            if (TryGetReplaceManyValidationError(
                    orgName,
                    id,
                    request,
                    mTriggersQuery,
                    methodCall,
                    seid,
                    out var validationErrorResult))
            {
                return validationErrorResult;
            }

            // CreateMany reads the method call and SEID again and repeats the path, repository
            // type and conflict checks against the triggers listed after the deletion.
            return CreateMany(orgName, request);
        }

        /// <summary>
        /// Returns true and sets errorResult when the request must be rejected. The checks run in a
        /// fixed order (path, repository type, path and filter conflict, then name and type
        /// conflict), and the first failing check wins. On success errorResult is null.
        /// </summary>
        internal static bool TryGetCreateManyValidationError(
            string orgName,
            ManyTriggerRequest request,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid,
            out ObjectResult errorResult)
        {
            if (!triggersQuery.TryValidateWebtriggerPath(request.Path, out var error))
            {
                errorResult = new BadRequestObjectResult(new ErrorResponse("ApiError", error));
                return true;
            }

            if (!ParseRepositoryType.TryParse(request.RepositoryType, out var parsedRepositoryType))
            {
                errorResult = BuildProblemResult.FromBadRequestMessage("Invalid repository type: " + request.RepositoryType);
                return true;
            }

            // Only triggers of the request's repository type are fetched, so an identical trigger
            // under another repository type does not conflict.
            var triggerInfos = triggersQuery.GetAll(orgName, parsedRepositoryType, methodCall, seid);
            errorResult = ValidatePathConflict(triggerInfos, request);
            if (errorResult != null)
            {
                return true;
            }

            errorResult = ValidateNameConflict(triggerInfos, request);
            return errorResult != null;
        }

        /// <summary>
        /// Works like the create check, but also requires the trigger to exist and deletes it once
        /// every check passes. A false return means validation passed and the deletion succeeded.
        /// </summary>
        internal static bool TryGetReplaceManyValidationError(
            string orgName,
            long id,
            ManyTriggerRequest request,
            ITriggersQuery triggersQuery,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            Codice.CM.Common.SEID seid,
            out ObjectResult errorResult)
        {
            if (!triggersQuery.TryValidateWebtriggerPath(request.Path, out var error))
            {
                errorResult = new BadRequestObjectResult(new ErrorResponse("ApiError", error));
                return true;
            }

            // Existence is checked before the repository type is parsed, so an unknown id answers
            // 404 even when the repository type is also invalid.
            var trigger = triggersQuery.GetOne(orgName, id, methodCall, seid);
            if (trigger == null)
            {
                errorResult = new NotFoundObjectResult(new ErrorResponse("TriggerNotFound", $"Could not find existing trigger: could not find id {id}"));
                return true;
            }

            if (!ParseRepositoryType.TryParse(request.RepositoryType, out var parsedRepositoryType))
            {
                errorResult = BuildProblemResult.FromBadRequestMessage("Invalid repository type: " + request.RepositoryType);
                return true;
            }

            var triggerInfos = triggersQuery.GetAll(orgName, parsedRepositoryType, methodCall, seid);
            // The existing trigger always matches its own path and filter, so this conflict check
            // runs only when one of them or the repository type changes.
            if (trigger.Path != request.Path ||
                trigger.Filter != request.Filter ||
                trigger.RepositoryType != parsedRepositoryType.ToString())
            {
                errorResult = ValidatePathConflict(triggerInfos, request);
                if (errorResult != null)
                {
                    return true;
                }
            }

            // For the same reason, an unchanged name, type and repository type skip the name
            // conflict check.
            if (trigger.Name != request.Name ||
                trigger.Path.Split(" ", StringSplitOptions.None)[0] != request.Path.Split(" ", StringSplitOptions.None)[0] ||
                trigger.RepositoryType != parsedRepositoryType.ToString())
            {
                errorResult = ValidateNameConflict(triggerInfos, request);
                if (errorResult != null)
                {
                    return true;
                }
            }

            // The deletion comes last, so no trigger is removed unless every check above passed. A
            // false result becomes a 404.
            if (triggersQuery.DeleteByFilterAndPath(orgName, id, methodCall, seid))
            {
                errorResult = null;
                return false;
            }

            errorResult = new NotFoundObjectResult(new ErrorResponse("TriggerNotFound", $"Could not delete existing triggers: could not find id {id}"));
            return true;
        }

        /// <summary>
        /// Returns a 409 result when an existing trigger has exactly the same path and filter, and
        /// null otherwise. The == comparison is ordinal, so a difference in case or spacing means
        /// no conflict.
        /// </summary>
        static ObjectResult ValidatePathConflict(
            List<TriggerInfo> triggerInfos,
            ManyTriggerRequest request)
        {
            var pathConflict =
                triggerInfos.Find(info => info.Path == request.Path && info.Filter == request.Filter);
            if (pathConflict != null)
            {
                return ConflictResult("TriggerPathAndFilterAlreadyExists", pathConflict, "path and filter");
            }

            return null;
        }

        static ObjectResult ValidateNameConflict(
            List<TriggerInfo> triggerInfos,
            ManyTriggerRequest request)
        {
            // Compares the name together with only the text before the first space of each path.
            // For example, paths "a b" and "a c" share "a", so two triggers with the same name and
            // those paths conflict. A path with no space is compared as a whole.
            var nameConflict = triggerInfos.Find(
                info => info.Name == request.Name &&
                        info.Path.Split(" ", StringSplitOptions.None)[0] == request.Path.Split(" ", StringSplitOptions.None)[0]);

            if (nameConflict != null)
            {
                return ConflictResult("TriggerNameAndTypeAlreadyExists", nameConflict, "name and type");
            }

            return null;
        }

        /// <summary>
        /// Builds a 409 body holding the error fields and the existing trigger that caused the
        /// conflict. Path conflicts and name conflicts both pass that trigger as nameConflict.
        /// </summary>
        static ObjectResult ConflictResult(string errorCode, TriggerInfo nameConflict, string check)
        {
            return new ConflictObjectResult(new
            {
                Error = new ErrorResponse.ErrorFields
                {
                    ErrorCode = errorCode,
                    Message = $"Trigger {check} already exists for that type"
                },
                Trigger = nameConflict
            });
        }
    }
}
