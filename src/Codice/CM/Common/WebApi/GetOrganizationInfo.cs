/*
 * Fetches an organization's details over HTTP and reports the outcome as a bool plus an error
 * message instead of throwing. TryGet builds the URL, attaches a Bearer or Basic header and sends
 * the request synchronously. It then maps the status code: a success body is deserialized and
 * checked for a region, and other failures take a message from the JSON body or from the status
 * code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

using Codice.CM.Common.WebApi.Responses;

namespace Codice.CM.Common.WebApi
{
    public static class GetOrganizationInfo
    {
        /// <summary>
        /// Camel-case naming makes JSON keys such as "displayName" bind to the PascalCase
        /// properties of the response class.
        /// </summary>
        static readonly JsonSerializerOptions mJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        const string ORGANIZATIONS_PATH = "/api/plastic-webservices/v1/organizations/";
        const string INVALID_CREDENTIALS_ERROR = "Invalid username or password";

        /// <summary>
        /// Returns true only when a success response parses into an organization with a non-null
        /// region; a 404 returns false with an empty error, unlike the other failures.
        /// </summary>
        public static bool TryGet(
            string user,
            string passwordOrToken,
            string organization,
            string baseUrl,
            HttpClient httpClient,
            out UnityOrganizationResponse unityOrganization,
            out string error)
        {
            unityOrganization = null;
            error = string.Empty;

            // Credentials are rejected only when both are empty; an empty user with a token goes
            // on to Bearer authentication.
            if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(passwordOrToken))
            {
                error = INVALID_CREDENTIALS_ERROR;
                return false;
            }

            try
            {
                // Trimming trailing slashes keeps a base URL ending in '/' from producing '//'
                // before the path.
                string url = baseUrl.TrimEnd('/') +
                    ORGANIZATIONS_PATH + organization;

                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    url);
                request.Headers.Authorization =
                    BuildAuthHeader(user, passwordOrToken);

                // Blocks on the async send; exceptions from it or from parsing are caught below
                // and returned as the error.
                using var response = httpClient.SendAsync(request)
                    .GetAwaiter().GetResult();

                if (response.StatusCode == HttpStatusCode.NotFound)
                    return false;

                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    error = INVALID_CREDENTIALS_ERROR;
                    return false;
                }

                string body = ReadBody(response);

                if (response.IsSuccessStatusCode)
                    return TryGetUnityOrganization(
                        body,
                        out unityOrganization,
                        out error);

                // For other non-success codes the body's "detail" or "title" is preferred; a 500
                // with an empty or non-JSON body yields "Request failed with status code 500".
                error = GetErrorMessage(body);

                if (string.IsNullOrEmpty(error))
                    error = "Request failed with status code " +
                        ((int)response.StatusCode);

                return false;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        static AuthenticationHeaderValue BuildAuthHeader(
            string user,
            string passwordOrToken)
        {
            if (string.IsNullOrEmpty(user))
                return new AuthenticationHeaderValue(
                    "Bearer",
                    passwordOrToken);

            string credentials = BuildWebApiBasicCredentials.FromUserPassword(
                user,
                passwordOrToken);

            return new AuthenticationHeaderValue(
                "Basic",
                credentials);
        }

        static string ReadBody(HttpResponseMessage response)
        {
            return response.Content
                .ReadAsStringAsync()
                .GetAwaiter()
                .GetResult();
        }

        static bool TryGetUnityOrganization(
            string body,
            out UnityOrganizationResponse unityOrganization,
            out string error)
        {
            error = string.Empty;

            // An empty body is treated like one that deserializes to null; malformed JSON throws
            // here and reaches TryGet's catch.
            unityOrganization = string.IsNullOrEmpty(body) ?
                null :
                DeserializeUnityOrganization(body);

            if (unityOrganization == null)
            {
                error = "Invalid organization response";
                return false;
            }

            // A response without a region is reported like a missing organization: the result is
            // cleared and the error stays empty.
            if (unityOrganization.Region == null)
            {
                unityOrganization = null;
                return false;
            }

            return true;
        }

        static UnityOrganizationResponse DeserializeUnityOrganization(
            string json)
        {
            return JsonSerializer.Deserialize<UnityOrganizationResponse>(
                json,
                mJsonOptions);
        }

        static string GetErrorMessage(string json)
        {
            // Parse failures, including a non-object root where TryGetProperty throws, give an
            // empty string so the caller falls back to the status code.
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                return GetString(root, "detail") ??
                    GetString(root, "title") ??
                    string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        static string GetString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out JsonElement value))
                return null;

            // Properties that exist but are not strings are treated as absent, so the next
            // fallback is tried.
            if (value.ValueKind != JsonValueKind.String)
                return null;

            return value.GetString();
        }
    }
}
