/*
 * Sends a move-in request to a destination node. The request is serialized to JSON once, but a new
 * POST message is built for each send, because HttpClient will not send the same
 * HttpRequestMessage twice. Each message carries the cloud key read from the current security
 * config. The response body is read as an ErrorResponse whatever the status, and both are
 * returned, so the caller decides success from the status code.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Text;

using Newtonsoft.Json;

using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;
using Codice.CM.Server.CloudProvider;

namespace Codice.CM.Server.Cloud.OrganizationMoving.Api
{
    public sealed class DestinationNodeRestClient
    {
        public DestinationNodeRestClient(NetworkResilientHttpClient httpClient)
        {
            mHttpClient = httpClient;
        }

        public async Task<(ErrorResponse, HttpStatusCode)> EnqueueOrganizationAsync(
            string destinationNodeUri,
            MoveOrganizationInRequest request,
            CancellationToken cancellationToken = default)
        {
            Uri baseUri = new Uri(destinationNodeUri);
            Uri requestUri = new Uri(baseUri, "cloudapi/v1/organization-moving/incoming");

            string requestBody = JsonConvert.SerializeObject(request);

            HttpResponseMessage response = await mHttpClient.SendWithRetriesAsync(
                () =>
                {
                    // Read inside the factory, so every attempt uses the key configured at that
                    // moment.
                    CloudSecurityInfo cloudSecurityInfo = CloudSecurityInfo.Parse(ServerConf.Get().GetSecurityConfig());
                    HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri);
                    requestMessage.Headers.Add("PlasticSCM-Cloud-Key", cloudSecurityInfo.Token);

                    requestMessage.Content = new StringContent(
                        requestBody,
                        Encoding.UTF8,
                        "application/json");

                    return requestMessage;
                },
                10,
                cancellationToken);

            // The body is parsed as an error even on success. Callers should trust the returned
            // status code and not assume the error is absent.
            string rawResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            ErrorResponse error = JsonConvert.DeserializeObject<ErrorResponse>(rawResponse);

            return (error, response.StatusCode);
        }

        readonly NetworkResilientHttpClient mHttpClient;
    }
}
