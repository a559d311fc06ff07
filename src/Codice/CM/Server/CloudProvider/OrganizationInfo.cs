/*
 * JSON model of an organization's membership from the cloud members endpoint. It holds users,
 * groups with their member names, auth providers with raw configuration strings, and an error
 * object that is set when the service reports a failure. Empty is a shared instance with empty
 * lists, returned by OrganizationMembersClient when no data can be obtained.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Codice.CM.Server.CloudProvider
{
    public class OrganizationInfo
    {
        [JsonProperty("users")]
        public List<UserInfo> Users { get; set; }

        [JsonProperty("groups")]
        public List<GroupInfo> Groups { get; set; }

        [JsonProperty("authproviders")]
        public List<AuthProvider> AuthProviders { get; set; }

        [JsonProperty("error")]
        public ErrorFields Error { get; set; }

        /// <summary>
        /// One member; the email and hashed password come straight from the service, alongside the
        /// Unity identifiers.
        /// </summary>
        public class UserInfo
        {
            [JsonProperty("email")]
            public string Email { get; set; }

            [JsonProperty("hashedPassword")]
            public string HashedPassword { get; set; }

            [JsonProperty("unityId")]
            public string UnityId { get; set; }

            [JsonProperty("unityGuid")]
            public string UnityGuid { get; set; }
        }

        /// <summary>
        /// Users and Groups hold member names as plain strings, not nested objects.
        /// </summary>
        public class GroupInfo
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("users")]
            public List<string> Users { get; set; }

            [JsonProperty("groups")]
            public List<string> Groups { get; set; }

            [JsonProperty("unityId")]
            public string UnityId { get; set; }

            [JsonProperty("unityGuid")]
            public string UnityGuid { get; set; }
        }

        /// <summary>
        /// Configuration stays a raw string here rather than being parsed into a typed object.
        /// </summary>
        public class AuthProvider
        {
            [JsonProperty("name")]
            public string Name;

            [JsonProperty("configuration")]
            public string Configuration;
        }

        /// <summary>
        /// Present in the JSON only when the service reports a failure; OrganizationMembersClient
        /// checks it for null to detect errors.
        /// </summary>
        public class ErrorFields
        {
            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// A single shared instance with mutable lists, so adding to these lists would change what
        /// every caller that receives Empty sees. Its Error is null.
        /// </summary>
        public static readonly OrganizationInfo Empty = new OrganizationInfo
        {
            Users = new List<UserInfo>(),
            Groups = new List<GroupInfo>(),
            AuthProviders = new List<AuthProvider>()
        };
    }
}
