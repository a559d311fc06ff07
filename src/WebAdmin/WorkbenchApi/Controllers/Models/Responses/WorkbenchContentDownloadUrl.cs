/*
 * Camel-cased response body pairing a download URL with its expiration; both are required members,
 * so every object initializer must set them.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchContentDownloadUrl
    {
        public required DateTimeOffset Expiration { get; set; }
        public required string Url { get; set; }
    }
}
