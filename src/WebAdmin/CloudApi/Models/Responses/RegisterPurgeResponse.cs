/*
 * Carries a purge GUID; a missing key gives Guid.Empty.
 */
using System;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class RegisterPurgeResponse
    {
        [JsonProperty("purgeId")]
        public Guid PurgeId { get; set; }
    }
}
