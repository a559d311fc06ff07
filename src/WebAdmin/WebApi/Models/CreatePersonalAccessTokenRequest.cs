using System;
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Request for creation of new personal access token
    /// </summary>
    public class CreatePersonalAccessTokenRequest
    {
        /// <summary>
        /// token description
        /// </summary>
        [JsonProperty("description", Required = Required.Always)]
        public string Description { get; set; }

        /// <summary>
        /// How long should the token be valid. After expiration, the token will be removed from the system. Allowed minimum is 1 hour. If `Lifetime` is not set specified, app will have unlimited token lifetime, which is not recommended.
        /// </summary>
        [JsonProperty("lifetime", Required = Required.Default)]
        public TimeSpan? Lifetime { get; set; }
    }
}
