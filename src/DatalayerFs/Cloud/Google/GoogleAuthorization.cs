/*
 * Attaches an OAuth2 bearer token to outgoing Google Cloud Storage HTTP requests.
 * SetForHttpRequestAsync gets an access token from the credential's underlying credential and
 * replaces the request's Authorization header with "Bearer <token>", so it must run before the
 * request is sent.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;

namespace DatalayerFs.Cloud.Google
{
    internal static class GoogleAuthorization
    {
        internal static async Task SetForHttpRequestAsync(
            HttpRequestMessage request,
            GoogleCredential credentials)
        {
            request.Headers.Authorization =
                await BuildAuthenticationHeaderAsync(credentials).ConfigureAwait(false);
        }

        private static async Task<AuthenticationHeaderValue>
            BuildAuthenticationHeaderAsync(GoogleCredential credentials)
        {
            // The token request passes no auth URI and cannot be cancelled.
            string accessToken = await credentials.UnderlyingCredential
                .GetAccessTokenForRequestAsync(null, CancellationToken.None).ConfigureAwait(false);

            return new AuthenticationHeaderValue(AUTH_TYPE_BEARER, accessToken);
        }

        const string AUTH_TYPE_BEARER = "Bearer";
    }
}
