/*
 * Posts a web trigger as JSON to a hook service whose base URL comes from the Plastic variables,
 * and returns without sending when that URL is absent. The payload turns each environment variable
 * into a top-level JSON property, next to an INPUT property that holds the raw input. Optional
 * headers carry a backend host and an HMAC-SHA512 token computed over the project GUID. A 422
 * response is logged at debug level and ignored, and any other non-success response is logged as
 * an error and thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Triggers
{
    internal class UbaWebTriggerClient: IWebTriggerClient
    {
        /// <summary>
        /// Built on the shared client from WebTriggersHttpClient, so calls through this instance
        /// reuse one HttpClient.
        /// </summary>
        internal static readonly UbaWebTriggerClient Default =
            new UbaWebTriggerClient(WebTriggersHttpClient.Default);

        private readonly HttpClient mHttpClient;

        internal UbaWebTriggerClient(HttpClient httpClient)
        {
            mHttpClient = httpClient;
        }

        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            string ubaHookUrl;
            if (!plasticVariables.TryGetValue("UBA_HOOK_BASE_URL", out ubaHookUrl))
            {
                return;
            }

            var payload = new UbaHookPayload
            {
                Environment = environmentVariables.ToDictionary(
                    variable => variable.Key,
                    variable => (object)variable.Value),
                Input = rawInput
            };

            // The trigger uri is resolved relative to the base, so a base ending in "/hooks/" plus
            // "run" targets ".../hooks/run", while a base ending in "/hooks" without the slash
            // gives ".../run".
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(ubaHookUrl), uri)))
            {
                if (plasticVariables.TryGetValue("UBA_HOOK_BACKEND_HOST", out string backendHost))
                {
                    request.Headers.Add("x-backend-host", backendHost);
                }

                // The token header is added only when both the secret and the project GUID are
                // present, and the request goes out without it otherwise.
                if (plasticVariables.TryGetValue(
                        "UBA_HOOK_SECRET", out string secretKey) &&
                    environmentVariables.TryGetValue(
                        "PLASTIC_PROJECT_GUID", out string projectGuid))
                {
                    request.Headers.Add("x-uvcs-token", GenerateUvcsToken(secretKey, projectGuid));
                }

                request.Content = new StringContent(
                    JsonSerializer.Serialize(payload, new JsonSerializerOptions
                    {
                        IncludeFields = true
                    }),
                    Encoding.UTF8,
                    "application/json");

                // Send blocks until the response arrives, and transport exceptions reach the
                // caller unchanged.
                using (var response = mHttpClient.Send(request))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return;
                    }

                    string responseContent = response.Content
                        .ReadAsStringAsync().GetAwaiter().GetResult();

                    // Unprocessable Entity is treated as non-fatal, so the trigger does not fail.
                    if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                    {
                        mLog.DebugFormat(
                            "UBA didn't process the request: {1} - {2}{0}" +
                            "Response Content:{0}{3}",
                            Environment.NewLine,
                            response.StatusCode,
                            response.ReasonPhrase,
                            responseContent);
                        return;
                    }

                    mLog.ErrorFormat(
                        "UBA Web Trigger failed: {1} - {2}{0}Response Content:{0}{3}",
                        Environment.NewLine,
                        response.StatusCode,
                        response.ReasonPhrase,
                        responseContent);
                    throw new Exception(
                        $"UBA Web Trigger failed: {response.StatusCode} - {response.ReasonPhrase}");
                }
            }
        }

        /// <summary>
        /// The UTF-8 secret keys the HMAC and the UTF-8 GUID is hashed; the 64-byte digest becomes
        /// 128 uppercase hex characters.
        /// </summary>
        private static string GenerateUvcsToken(string ubaSecret, string projectGuid)
        {
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(ubaSecret)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(projectGuid)));
            }
        }

        public class UbaHookPayload
        {
            /// <summary>
            /// Extension data writes each entry at the top level, so a variable "A" appears as "A"
            /// beside "INPUT" and not under "Environment".
            /// </summary>
            [JsonExtensionData]
            public Dictionary<string, object> Environment { get; set; }

            [JsonPropertyName("INPUT")]
            public object Input { get; set; }
        }

        static readonly ILog mLog = LogManager.GetLogger("TriggerProcess");
    }
}
