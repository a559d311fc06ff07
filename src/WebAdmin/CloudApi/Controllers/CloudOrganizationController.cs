/*
 * Serves cloud organization administration over HTTP: creating, reading, editing and erasing
 * organizations, usage and submit-number queries, and user, group and auth-provider changes. Each
 * action is wrapped in Run, which logs the call, checks the token against the named organization,
 * invokes the action with the current PlasticMethodCall and turns any exception into an
 * ErrorResponse. User, group and provider actions go through RunOnProvider, which adds an
 * existence check and a provider lookup on top of Run. Failures come back as ErrorResponse bodies
 * built with the same Json call as successes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;
using PlasticPipe.Server;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    /// <summary>
    /// The organizations of a cloud server, their usage, submit numbers, users, groups and auth
    /// providers, as CloudApiRoutes maps them. Every call carries the cloud key; errors come back
    /// as an ErrorResponse body, as in the other cloud controllers.
    /// </summary>
    [Area("CloudApi")]
    public class CloudOrganizationController : Controller
    {
        /// <summary>
        /// Every collaborator is injected and kept in a readonly field, so an instance holds no
        /// state besides these services.
        /// </summary>
        public CloudOrganizationController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            INewOrganization newOrganization,
            IGetOrganizationInfo getOrganizationInfo,
            IEditOrganization editOrganization,
            IEraseOrganization eraseOrganization,
            IOrganizationUsage organizationUsage,
            IUsageSubmitNumber usageSubmitNumber,
            ICloudSEIDProviderFactory cloudSeidProviderFactory)
        {
            // No dependency is checked for null here; a null one fails only when an action uses
            // it, inside Run's try, and is then reported as ApiError.
            mRequestAuthentication = requestAuthentication;
            mNewOrganization = newOrganization;
            mGetOrganizationInfo = getOrganizationInfo;
            mEditOrganization = editOrganization;
            mEraseOrganization = eraseOrganization;
            mOrganizationUsage = organizationUsage;
            mUsageSubmitNumber = usageSubmitNumber;
            mCloudSeidProviderFactory = cloudSeidProviderFactory;
        }

        #region organizations

        /// <summary>
        /// onlyRegister registers an organization whose data is already in the storage; metadata
        /// and config folders add one copied from disk; otherwise a new one is created.
        /// </summary>
        [HttpPost]
        public IActionResult CreateOrganization([FromBody] CreateOrganizationRequest request)
        {
            return Run(request?.OrganizationName, "CreateOrganization", call =>
            {
                // A missing body or an empty name is answered with InvalidInput before any
                // organization is looked up or created.
                if (request == null || string.IsNullOrEmpty(request.OrganizationName))
                    return Json(new ErrorResponse(ErrorCodes.InvalidInput, "Missing organization name"));

                // The name is checked before any of the three creation paths, so none of them runs
                // for an existing organization.
                if (mNewOrganization.Exists(request.OrganizationName))
                    return Json(new ErrorResponse(ErrorCodes.OrganizationAlreadyExists,
                        $"Organization '{request.OrganizationName}' already exists."));

                // OnlyRegister is compared with true, so a null value counts as false, and it
                // takes precedence over any metadata path.
                if (request.OnlyRegister == true)
                {
                    mNewOrganization.RegisterExisting(request.Id, request.OrganizationName,
                        request.UnityOrgId, Organizations.Type.cloud);
                }
                else if (!string.IsNullOrEmpty(request.MetadataBasePath))
                {
                    // Null directory names become empty strings, and Path.Combine with an empty
                    // second part returns the first part unchanged; with no config base path
                    // either, the config folder is the empty string.
                    mNewOrganization.AddFromDisk(request.Id, request.OrganizationName,
                        Path.Combine(request.MetadataBasePath, request.MetadataDirectoryName ?? string.Empty),
                        Path.Combine(request.ConfigBasePath ?? string.Empty, request.ConfigDirectoryName ?? string.Empty),
                        request.UnityOrgId, Organizations.Type.cloud);
                }
                else
                {
                    // The plain creation path is the only one that passes Owner.
                    mNewOrganization.CreateNew(request.Id, request.OrganizationName, request.Owner,
                        request.UnityOrgId, Organizations.Type.cloud, null);
                }

                // Every successful path answers with the organization info read back by name, so
                // the response reflects what was stored.
                return Json(mGetOrganizationInfo.Get(request.OrganizationName));
            });
        }

        [HttpGet]
        public IActionResult GetOrganization([FromRoute] string organization)
        {
            return Run(organization, "GetOrganization", call =>
            {
                // A missing organization is a body with OrganizationNotFound, not an exception.
                if (!mNewOrganization.Exists(organization))
                    return Json(OrganizationNotFound(organization));

                return Json(mGetOrganizationInfo.Get(organization));
            });
        }

        [HttpPatch]
        public IActionResult Edit(
            [FromRoute] string organization, [FromBody] EditOrganizationRequest request)
        {
            // A null body gives InvalidInput; otherwise whatever Edit returns is serialized as the
            // response.
            return Run(organization, "Edit", call => request == null
                ? Json(new ErrorResponse(ErrorCodes.InvalidInput, "Missing edit request"))
                : Json(mEditOrganization.Edit(organization, request)));
        }

        /// <summary>
        /// confirm must repeat the organization's name.
        /// </summary>
        [HttpDelete]
        public IActionResult Erase([FromRoute] string organization, [FromQuery] string confirm)
        {
            // A request without the confirm query parameter passes null on to Erase unchanged.
            return Run(organization, "Erase", call =>
                Json(mEraseOrganization.Erase(organization, confirm)));
        }

        #endregion

        #region usage

        [HttpGet]
        public IActionResult GetOrganizationUsage([FromRoute] string organization)
        {
            // This is the only usage query that hands the current call object on to the usage
            // service.
            return Run(organization, "GetOrganizationUsage", call =>
                Json(mOrganizationUsage.GroupedByRepo(organization, call)));
        }

        /// <summary>
        /// fields names the usage parts to include (usersinfo, organizationinfo); all when empty.
        /// </summary>
        [HttpPost]
        public IActionResult CalculateOrganizationsUsage(
            [FromBody] CalculateOrganizationsUsageRequest request, [FromQuery] string fields)
        {
            // string.Empty is not null, so Run still calls the token check, with an empty
            // organization name, for actions that span many organizations.
            return Run(string.Empty, "CalculateOrganizationsUsage", call =>
            {
                // Fields are parsed first so the same selection applies to every organization in
                // the request.
                UsageFields.Values values = ParseFields(fields);

                // ToDictionary throws on a repeated organization name, and Run turns that into an
                // ApiError body. Building the dictionary here also runs every usage query inside
                // Run's try block.
                return Json(new CalculateOrganizationsUsageResponse
                {
                    OrganizationUsages = GetNames(request).ToDictionary(
                        name => name, name => mOrganizationUsage.Get(name, values))
                });
            });
        }

        [HttpPost]
        public IActionResult CalculateOrganizationsUsagePerProject(
            [FromBody] CalculateOrganizationsUsageRequest request)
        {
            // Same shape as CalculateOrganizationsUsage, but with per-project usage and no field
            // selection.
            return Run(string.Empty, "CalculateOrganizationsUsagePerProject", call =>
                Json(new CalculateOrganizationUsagePerProjectResponse
                {
                    OrganizationsUsagePerProject = GetNames(request).ToDictionary(
                        name => name, name => mOrganizationUsage.GetUsagePerProject(name))
                }));
        }

        [HttpPost]
        public IActionResult CalculateOrganizationsUsageSummary(
            [FromBody] CalculateOrganizationsUsageRequest request)
        {
            // The summary service receives the whole name list at once rather than one name at a
            // time.
            return Run(string.Empty, "CalculateOrganizationsUsageSummary", call =>
                Json(mOrganizationUsage.GetSummary(GetNames(request))));
        }

        [HttpGet]
        public IActionResult GetUsagePerRepository(
            [FromRoute] uint orgId,
            [FromQuery] RepoType repoType = RepoType.All,
            [FromQuery] bool includeNonBilled = false,
            [FromQuery] bool includeNonActive = false)
        {
            // Run gets null, so it skips its name-based token check; this action instead checks
            // the token against the numeric organization id and answers Unauthorized itself.
            return Run(null, "GetUsagePerRepository", call =>
                !mRequestAuthentication.FromContextForOrganizationId(HttpContext, orgId, call)
                    ? Json(new ErrorResponse(ErrorCodes.Unauthorized, "Invalid token"))
                    : Json(mOrganizationUsage.GetUsagePerRepository(orgId, repoType, includeNonBilled, includeNonActive)));
        }

        [HttpPost]
        public IActionResult CalculateUsagePerRepositoryBatch(
            [FromBody] OrganizationUsagePerRepositoryBatchRequest request)
        {
            // With a null body the id list is empty, so request.IncludeNonBilled inside Select is
            // never evaluated. ToList runs every query before Run returns, so exceptions are
            // caught there and not during serialization.
            return Run(string.Empty, "CalculateUsagePerRepositoryBatch", call => Json(
                new OrganizationUsagePerRepositoryBatchResponse
                {
                    UsageResponses = (request?.OrganizationIds ?? new List<int>()).Select(id =>
                        mOrganizationUsage.GetUsagePerRepository(
                            (uint)id, RepoType.All, request.IncludeNonBilled, request.IncludeNonActive)).ToList()
                }));
        }

        [HttpGet]
        public IActionResult GetActiveOrganizationIdsForDate([FromRoute] string date)
        {
            // ParseDate throws a FormatException for any text not in the exact year-month-day
            // form, and Run reports it as ApiError.
            return Run(string.Empty, "GetActiveOrganizationIdsForDate", call =>
                Json(mOrganizationUsage.GetActiveOrganizationIds(ParseDate(date))));
        }

        /// <summary>
        /// The organizations active today in the last sinceMinutes (the whole day when absent).
        /// </summary>
        [HttpGet]
        public IActionResult CalculateUsageForOrganizationsActiveTodaySince(
            [FromQuery] int? sinceMinutes, [FromQuery] string fields)
        {
            return Run(string.Empty, "CalculateUsageForOrganizationsActiveTodaySince", call =>
            {
                UsageFields.Values values = ParseFields(fields);
                // Without sinceMinutes the window is the time elapsed since UTC midnight, which
                // covers the whole current UTC day. For example, at 06:30 UTC it is 6 h 30 min,
                // the same as sinceMinutes=390.
                TimeSpan since = sinceMinutes.HasValue
                    ? TimeSpan.FromMinutes(sinceMinutes.Value) : DateTime.UtcNow.TimeOfDay;

                // The active-organization query yields ids, so they are turned into names before
                // usage is looked up by name.
                IGetOrganizationName names = Organizations.Get();
                return Json(new CalculateOrganizationsUsageResponse
                {
                    OrganizationUsages = mOrganizationUsage.GetActiveOrganizationsTodaySince(since)
                        .Select(id => names.GetOrganizationName(id))
                        .ToDictionary(name => name, name => mOrganizationUsage.Get(name, values))
                });
            });
        }

        /// <summary>
        /// The usage snapshot of that day, as the usage monitor stored it.
        /// </summary>
        [HttpGet]
        public IActionResult GetActiveOrganizationsUsageForDate([FromRoute] string date)
        {
            return Run(string.Empty, "GetActiveOrganizationsUsageForDate", call =>
            {
                // A date that parses but has no stored snapshot file is answered with
                // InvalidInput, quoting the date text as received.
                if (!mOrganizationUsage.TryGetOrganizationsUsageSnapshotFilePath(ParseDate(date), out string file))
                    return Json(new ErrorResponse(ErrorCodes.InvalidInput, $"No usage snapshot for {date}"));

                // The snapshot file's text is returned verbatim as JSON, without being
                // deserialized or checked.
                return Content(System.IO.File.ReadAllText(file), "application/json");
            });
        }

        [HttpGet]
        public IActionResult GetUsageSubmitNumber([FromRoute] string organization)
        {
            return Run(organization, "GetUsageSubmitNumber", call =>
                Json(mUsageSubmitNumber.GetForOrganization(organization)));
        }

        [HttpPost]
        public IActionResult RaiseUsageSubmitNumber([FromRoute] string organization)
        {
            // Whatever the raise operation returns is sent back as the response body.
            return Run(organization, "RaiseUsageSubmitNumber", call =>
                Json(mUsageSubmitNumber.RaiseForOrganization(organization)));
        }

        [HttpGet]
        public IActionResult GetUsageSubmitNumberForEveryOrganization()
        {
            return Run(string.Empty, "GetUsageSubmitNumberForEveryOrganization", call =>
                Json(mUsageSubmitNumber.GetForEveryOrganization()));
        }

        [HttpPost]
        public IActionResult RaiseUsageSubmitNumberForEveryOrganization([FromQuery] long atLeast = 0)
        {
            // atLeast is 0 when the query parameter is absent, and it is forwarded unchanged.
            return Run(string.Empty, "RaiseUsageSubmitNumberForEveryOrganization", call =>
                Json(mUsageSubmitNumber.RaiseForEveryOrganization(atLeast)));
        }

        #endregion

        #region users, groups and auth providers

        [HttpPost]
        public IActionResult CreateUser(
            [FromRoute] string organization, [FromRoute] string userName, [FromBody] UserOperationRequest request)
        {
            // A missing body passes a null password on to the provider.
            return RunOnProvider(organization, "CreateUser",
                provider => provider.CreateUser(userName, request?.EncryptedPassword));
        }

        [HttpDelete]
        public IActionResult DeleteUser([FromRoute] string organization, [FromRoute] string userName)
        {
            return RunOnProvider(organization, "DeleteUser", provider => provider.DeleteUser(userName));
        }

        [HttpPut]
        public IActionResult UpdateUser(
            [FromRoute] string organization, [FromRoute] string userName, [FromBody] UserOperationRequest request)
        {
            return RunOnProvider(organization, "UpdateUser",
                provider => provider.UpdatePassword(userName, request?.EncryptedPassword));
        }

        [HttpPut]
        public IActionResult UpdateUsersAndGroups(
            [FromRoute] string organization, [FromBody] OrganizationInfo info)
        {
            // The bound body is forwarded as is, null included.
            return RunOnProvider(organization, "UpdateUsersAndGroups",
                provider => provider.UpdateUsersAndGroups(info));
        }

        [HttpPost]
        public IActionResult ReloadUsersAndGroups([FromRoute] string organization)
        {
            return RunOnProvider(organization, "ReloadUsersAndGroups", provider => provider.ReloadUsersAndGroups());
        }

        [HttpPost]
        public IActionResult CreateGroup([FromRoute] string organization, [FromRoute] string groupName)
        {
            return RunOnProvider(organization, "CreateGroup", provider => provider.CreateGroup(groupName));
        }

        [HttpDelete]
        public IActionResult DeleteGroup([FromRoute] string organization, [FromRoute] string groupName)
        {
            return RunOnProvider(organization, "DeleteGroup", provider => provider.DeleteGroup(groupName));
        }

        [HttpPut]
        public IActionResult RenameGroup(
            [FromRoute] string organization, [FromRoute] string groupName, [FromBody] GroupOperationRequest request)
        {
            return RunOnProvider(organization, "RenameGroup",
                provider => provider.RenameGroup(groupName, request?.NewName));
        }

        [HttpPost]
        public IActionResult AddUserToGroup(
            [FromRoute] string organization, [FromRoute] string groupName, [FromRoute] string userName)
        {
            return RunOnProvider(organization, "AddUserToGroup",
                provider => provider.AddUserToGroup(groupName, userName));
        }

        [HttpDelete]
        public IActionResult RemoveUserFromGroup(
            [FromRoute] string organization, [FromRoute] string groupName, [FromRoute] string userName)
        {
            return RunOnProvider(organization, "RemoveUserFromGroup",
                provider => provider.RemoveUserFromGroup(groupName, userName));
        }

        [HttpPost]
        public IActionResult AddGroupToGroup(
            [FromRoute] string organization, [FromRoute] string groupName, [FromRoute] string childGroupName)
        {
            return RunOnProvider(organization, "AddGroupToGroup",
                provider => provider.AddGroupToGroup(groupName, childGroupName));
        }

        [HttpDelete]
        public IActionResult RemoveGroupFromGroup(
            [FromRoute] string organization, [FromRoute] string groupName, [FromRoute] string childGroupName)
        {
            return RunOnProvider(organization, "RemoveGroupFromGroup",
                provider => provider.RemoveGroupFromGroup(groupName, childGroupName));
        }

        /// <summary>
        /// The provider's configuration is the request body as sent.
        /// </summary>
        [HttpPost]
        public IActionResult AddAuthProvider([FromRoute] string organization, [FromQuery] string providerName)
        {
            // The parameter is not bound with FromBody, so the raw stream is still unread here.
            // The whole text is captured before Run and closed over by the lambda.
            string config = ReadBody();
            // Unlike UpdateAuthProvider and RemoveAuthProvider, this action takes the provider
            // name from the query string, not from the route.
            return RunOnProvider(organization, "AddAuthProvider",
                provider => provider.CreateAuthProvider(organization, providerName, config));
        }

        [HttpPut]
        public IActionResult UpdateAuthProvider([FromRoute] string organization, [FromRoute] string providerName)
        {
            // Read before Run, the raw text is the provider configuration passed unchanged to the
            // provider.
            string config = ReadBody();
            return RunOnProvider(organization, "UpdateAuthProvider",
                provider => provider.UpdateAuthProvider(organization, providerName, config));
        }

        [HttpDelete]
        public IActionResult RemoveAuthProvider([FromRoute] string organization, [FromRoute] string providerName)
        {
            return RunOnProvider(organization, "RemoveAuthProvider",
                provider => provider.RemoveAuthProvider(organization, providerName));
        }

        #endregion

        /// <summary>
        /// Logs the request, checks the cloud key (unless organization is null: the action checks it
        /// by id) and turns an exception into an ApiError body.
        /// </summary>
        IActionResult Run(string organization, string method, Func<PlasticMethodCall, IActionResult> action)
        {
            // Logging comes before the token check, so rejected calls are logged too.
            CloudApiLog.Request(organization, method);

            try
            {
                // The same call object is used for the token check and passed to the action.
                PlasticMethodCall call = MethodCall();

                // A null organization skips the check entirely; an empty string does not.
                if (organization != null &&
                    !mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Json(new ErrorResponse(ErrorCodes.Unauthorized, "Invalid token"));

                return action(call);
            }
            catch (Exception ex)
            {
                // Every exception thrown by an action, a service or the token check ends here. Its
                // message becomes the body under ApiError.
                CloudApiLog.Exception(ex, method);
                return Json(new ErrorResponse(ErrorCodes.ApiError, ex.Message));
            }
        }

        /// <summary>
        /// Users and groups live in the organization's cloud auth provider; an organization
        /// authenticated otherwise has none to change. An empty ErrorResponse is success.
        /// </summary>
        IActionResult RunOnProvider(string organization, string method, Action<ICloudSEIDProvider> action)
        {
            // Built on Run, so the token check, logging and exception handling apply first. Then
            // come the existence check, the provider lookup and finally the change.
            return Run(organization, method, call =>
            {
                if (!mNewOrganization.Exists(organization))
                    return Json(OrganizationNotFound(organization));

                ICloudSEIDProvider provider = mCloudSeidProviderFactory.GetAuthProvider(organization);
                // A null provider is answered with Forbidden, and the action is not run.
                if (provider == null)
                    return Json(new ErrorResponse(ErrorCodes.Forbidden,
                        $"Organization '{organization}' does not use the cloud auth provider."));

                // The provider actions return nothing, so completing without an exception is the
                // only success signal. A default ErrorResponse reports it.
                action(provider);
                return Json(new ErrorResponse());
            });
        }

        PlasticMethodCall MethodCall()
        {
            // Retrieves the method call stored on this request's HttpContext.
            return PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
        }

        string ReadBody()
        {
            using StreamReader reader = new StreamReader(Request.Body);
            // Result waits synchronously on the asynchronous read, so the thread blocks until the
            // whole body has arrived. Disposing the reader also disposes Request.Body.
            return reader.ReadToEndAsync().Result;
        }

        static List<string> GetNames(CalculateOrganizationsUsageRequest request)
        {
            // A null request or a null name list gives an empty list, so usage actions then return
            // empty results.
            return request?.OrganizationNames?.ToList() ?? new List<string>();
        }

        static UsageFields.Values ParseFields(string fields)
        {
            // Null or empty fields select all parts.
            if (string.IsNullOrEmpty(fields))
                return UsageFields.Values.All;

            UsageFields.Values result = UsageFields.Values.None;
            // Each comma-separated name is lowercased and trimmed before comparison, and unknown
            // names are ignored. A list made only of unknown names yields None, not All.
            foreach (string field in fields.ToLowerInvariant().Split(','))
            {
                if (field.Trim() == UsageFields.USERS_INFO)
                    result |= UsageFields.Values.UsersInfo;
                else if (field.Trim() == UsageFields.ORGANIZATION_INFO)
                    result |= UsageFields.Values.OrganizationInfo;
            }
            return result;
        }

        static DateTime ParseDate(string date)
        {
            // The exact pattern with the invariant culture accepts four-digit year, two-digit
            // month and two-digit day separated by dashes, and nothing else.
            return DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        static ErrorResponse OrganizationNotFound(string organization)
        {
            // Shared by GetOrganization and RunOnProvider so both report a missing organization
            // with the same code and message.
            return new ErrorResponse(ErrorCodes.OrganizationNotFound, $"Organization '{organization}' not found.");
        }

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly INewOrganization mNewOrganization;
        readonly IGetOrganizationInfo mGetOrganizationInfo;
        readonly IEditOrganization mEditOrganization;
        readonly IEraseOrganization mEraseOrganization;
        readonly IOrganizationUsage mOrganizationUsage;
        readonly IUsageSubmitNumber mUsageSubmitNumber;
        readonly ICloudSEIDProviderFactory mCloudSeidProviderFactory;
    }
}
