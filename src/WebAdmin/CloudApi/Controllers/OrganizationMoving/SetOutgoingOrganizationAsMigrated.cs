/*
 * Marks an organization that has moved out as migrated on this node, then sends an authenticated
 * PATCH asking the cloud service to record its new region. The steps run in order: name lookup,
 * status change, then region update. If the region update reports an error or anything throws
 * after the lookup, the code sets the status back to enabled and lifts the migration read-only
 * mode, raising an alert when the status cannot be restored. Results are returned as an error body
 * paired with an HTTP status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Codice.CM.Server;

using Newtonsoft.Json;

using WebAdmin.CloudApi.Models.Responses;
using Codice.LogWrapper;
using Codice.CM.Server.CloudProvider;
using Codice.CM.Server.ReadOnly;

namespace WebAdmin.CloudApi.Controllers.OrganizationMoving
{
    public class SetOutgoingOrganizationAsMigrated : ISetOutgoingOrganizationAsMigrated
    {
        readonly IGetOrganizationName mGetOrganizationName;
        readonly IChangeOrganizationStatus mChangeOrganizationStatus;
        /// <summary>
        /// Created once in the constructor; used only to raise alerts when access to an
        /// organization cannot be restored.
        /// </summary>
        readonly IActiveAlertTopic mOrganizationMovingTopic;
        /// <summary>
        /// Shared client that is wrapped in a new retrying client on every region update.
        /// </summary>
        readonly HttpClient mClient;

        public SetOutgoingOrganizationAsMigrated(IGetOrganizationName getOrganizationName, IChangeOrganizationStatus changeOrganizationStatus, IActiveAlertChannel activeAlertChannel, HttpClient client)
        {
            mGetOrganizationName = getOrganizationName;
            mChangeOrganizationStatus = changeOrganizationStatus;
            mOrganizationMovingTopic = activeAlertChannel.CreateTopic("Organization Moving");
            mClient = client;
        }

        /// <summary>
        /// Returns 400 only for an unknown organization id. Every later failure is reported as 500,
        /// and success as 201 with an empty error body.
        /// </summary>
        public async Task<(ErrorResponse response, HttpStatusCode httpStatus)> SetAsync(
            uint organizationId,
            string destinationNodeName)
        {
            if (!mGetOrganizationName.TryGetOrganizationName(
                    organizationId,
                    out string organizationName))
            {
                return (new ErrorResponse
                    {
                        Error = new ErrorResponse.ErrorFields
                        {
                            ErrorCode = "OrganizationNotFound",
                            Message = "The organization does not exist"
                        }
                    },
                    HttpStatusCode.BadRequest);
            }

            try
            {
                // The status change runs first, so the organization is already marked migrated
                // when the region call runs. A failed change returns 500 with the store's own
                // message and needs no rollback.
                if (!mChangeOrganizationStatus.TryChangeStatusByOrganizationName(
                        organizationName,
                        "migrated",
                        out string errorMessage))
                {
                    return (new ErrorResponse
                        {
                            Error = new ErrorResponse.ErrorFields
                            {
                                ErrorCode = "ApiError",
                                Message = errorMessage
                            }
                        },
                        HttpStatusCode.InternalServerError);
                }

                // The security configuration is re-read and parsed on every call to get the cloud
                // service base URI and token.
                CloudSecurityInfo securityInfo = CloudSecurityInfo.Parse(ServerConf.Get().GetSecurityConfig());
                ErrorResponse response = await UpdateOrganizationRegion(
                    organizationName,
                    destinationNodeName,
                    securityInfo,
                    mClient);

                if (response.Error == null)
                    return (new ErrorResponse(), HttpStatusCode.Created);

                // Rollback for a rejected region update: the status goes back to enabled. A
                // failure to restore it only raises an alert, and the caller still receives the
                // region error.
                if (!mChangeOrganizationStatus.TryChangeStatusByOrganizationName(
                        organizationName,
                        "enabled",
                        out string error))
                {
                    mOrganizationMovingTopic.Error(
                        "Could not restore access to organization '{0}' after an error setting it as migrated: {1}",
                        organizationName,
                        error);
                }

                OrganizationReadOnlyMode.GetIfConfigured()?.Disable(organizationId, ReadonlyReason.Migration);

                return (response, HttpStatusCode.InternalServerError);
            }
            catch (Exception ex)
            {
                // Catches failures from the status changes, configuration parsing, the HTTP call
                // or deserialization. The message goes to the error log and the stack trace only
                // to the debug log.
                mLog.ErrorFormat(
                    "There was an error setting organization '{0}' as migrated: {1}",
                    organizationName,
                    ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                // Here read-only mode is lifted before the status is restored; when read-only mode
                // is not configured, GetIfConfigured gives null and the step is skipped.
                OrganizationReadOnlyMode.GetIfConfigured()?.Disable(organizationId, ReadonlyReason.Migration);

                if (!mChangeOrganizationStatus.TryChangeStatusByOrganizationName(
                    organizationName,
                    "enabled",
                    out string errorMessage))
                {
                    mOrganizationMovingTopic.Error(
                        "Could not restore access to organization '{0}' after an error setting it as migrated: {1}",
                        organizationName,
                        errorMessage);
                }

                ErrorResponse response = new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorFields
                    {
                        ErrorCode = "ApiError",
                        Message = ex.Message
                    }
                };
                return (response, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Sends the new region for the organization name to the cloud API and reads whatever body
        /// comes back as an ErrorResponse. The HTTP status code itself is not inspected.
        /// </summary>
        static async Task<ErrorResponse> UpdateOrganizationRegion(
            string organizationName,
            string newRegion,
            CloudSecurityInfo cloudSecurityInfo,
            HttpClient httpClient)
        {
            UpdateOrganizationRegionRequest body = new UpdateOrganizationRegionRequest
            {
                NewRegion = newRegion
            };

            NetworkResilientHttpClient networkResilientHttpClient = new NetworkResilientHttpClient(httpClient);

            HttpResponseMessage response = await networkResilientHttpClient.SendWithRetriesAsync(
                () =>
                {
                    // The factory builds a fresh request message for each attempt because an
                    // HttpRequestMessage cannot be sent twice; maxRetries is 6.
                    HttpRequestMessage result = new HttpRequestMessage(
                        HttpMethod.Patch,
                        new Uri(
                            cloudSecurityInfo.Uri,
                            "/api/cloud/organizations/" + organizationName + "/region"));
                    result.Headers.Add("PlasticSCM-Cloud-Key", cloudSecurityInfo.Token);
                    result.Content = new StringContent(
                        JsonConvert.SerializeObject(body),
                        Encoding.UTF8,
                        "application/json");
                    return result;
                },
                maxRetries: 6);

            string responseContent = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
        }

        class UpdateOrganizationRegionRequest
        {
            [JsonProperty("newRegion")]
            public string NewRegion { get; set; }
        }

        static readonly ILog mLog = LogManager.GetLogger("SetOutgoingOrganizationAsMigrated");
    }
}
