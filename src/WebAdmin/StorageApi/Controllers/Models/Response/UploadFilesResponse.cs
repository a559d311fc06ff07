/*
 * Response mapping string keys to pending upload entries, each with an optional upload URL, a data
 * id and an optional expiration.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Response
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UploadFilesResponse
    {
        public Dictionary<string, Entry> PendingUploads;

        public class Entry
        {
            /// <summary>
            /// With NullValueHandling.Ignore, a null UploadUrl is left out of the JSON instead of
            /// written as null; Expiration below behaves the same way.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string UploadUrl;
            public Guid DataId;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public DateTime? Expiration;
        }
    }
}
