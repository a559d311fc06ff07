/*
 * Fetches a user's group names from the OIDC user-info endpoint with their access token and turns
 * each name into an SEID. Instances are reused from a cache shared across calls. The configured
 * groups field of the JSON payload is read as a list of strings.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Codice.CM.Common;

namespace Codice.CM.Server.Oidc
{
    internal static class GetUserGroups
    {
        /// <summary>
        /// Throws on a non-success status through EnsureSuccessStatusCode. Returns null when the
        /// payload lacks the groups field, and an empty array for an empty list.
        /// </summary>
        internal static SEID[] FromOidc(
            string userInfoUrl,
            string groupsField,
            string accessToken,
            ConcurrentDictionary<string, SEID> groupsReferenceByNameCache,
            HttpClient httpClient)
        {
            var request = BuildUserInfoRequest(userInfoUrl, accessToken);

            HttpResponseMessage response = httpClient.Send(request);
            response.EnsureSuccessStatusCode();

            var payLoad = JsonConvert
                                .DeserializeObject<JObject>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());

            if (!payLoad.TryGetValue(groupsField, out JToken groups))
                return null;

            return GetGroups(groups.Values<string>(), groupsReferenceByNameCache);
        }

        static HttpRequestMessage BuildUserInfoRequest(string userInfoUrl, string accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, userInfoUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return request;
        }

        /// <summary>
        /// GetOrAdd returns the cached SEID for a name already seen, so a name maps to the same
        /// object across calls. The order and duplicates of the input are kept.
        /// </summary>
        static SEID[] GetGroups(IEnumerable<string> groups, ConcurrentDictionary<string, SEID> groupsReferenceByNameCache)
        {
            List<SEID> groupsResult = new List<SEID>();
            foreach (string group in groups)
            {
                groupsResult.Add(
                    groupsReferenceByNameCache.GetOrAdd(
                        group, name => new SEID(name, true)));
            }
            return groupsResult.ToArray();
        }
    }
}
