/*
 * Adds an entry to an organization's outgoing history on a source node by sending a PUT with a
 * JSON body. The body is serialized once, and the message factory runs for each send, so every
 * attempt gets a new HttpRequestMessage and reads the cloud key from the current security config.
 * The returned ErrorResponse comes from the WebAdmin models namespace, and callers read its
 * Error.ErrorCode and Error.Message.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Text;

using Newtonsoft.Json;

using Codice.CM.Server.CloudProvider;
using WebAdmin.CloudApi.Models.Responses;

namespace Codice.CM.Server.Cloud.OrganizationMoving.Api
{
    public sealed class SourceNodeRestClient
    {
        public SourceNodeRestClient(NetworkResilientHttpClient httpClient)
        {
            mHttpClient = httpClient;
        }

        public async Task<(ErrorResponse, HttpStatusCode)> AddOutgoingOrganizationHistoryEntryAsync(
            string sourceNodeUri,
            AddOutgoingOrganizationHistoryEntryRequest request,
            CancellationToken cancellationToken = default)
        {
            Uri baseUri = new Uri(sourceNodeUri);
            // The relative path is resolved against the base URI, so a base without a trailing
            // slash loses its last path segment.
            Uri requestUri = new Uri(baseUri, "cloudapi/v1/organization-moving/outgoing/history");

            string requestBody = JsonConvert.SerializeObject(request);

            HttpResponseMessage response = await mHttpClient.SendWithRetriesAsync(
                () =>
                {
                    CloudSecurityInfo cloudSecurityInfo = CloudSecurityInfo.Parse(ServerConf.Get().GetSecurityConfig());
                    HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Put, requestUri);
                    requestMessage.Headers.Add("PlasticSCM-Cloud-Key", cloudSecurityInfo.Token);

                    requestMessage.Content = new StringContent(
                        requestBody,
                        Encoding.UTF8,
                        "application/json");

                    return requestMessage;
                },
                10,
                cancellationToken);

            // Parsed as an error whatever the status, so only the status code tells success apart.
            string rawResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            ErrorResponse error = JsonConvert.DeserializeObject<ErrorResponse>(rawResponse);

            return (error, response.StatusCode);
        }

        readonly NetworkResilientHttpClient mHttpClient;
    }
}
