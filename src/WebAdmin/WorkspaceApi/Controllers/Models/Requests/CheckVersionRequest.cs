/*
 * Binds a list of files, each a path plus the revision GUID sent under the JSON key "revision". A
 * file sent without a revision keeps Guid.Empty, since CurrentRevisionGuid is not nullable.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckVersionRequest
    {
        public List<File> Files { get; set; }

        public class File
        {
            public string Path { get; set; }
            [JsonProperty("revision")]
            public Guid CurrentRevisionGuid { get; set; }
        }
    }
}
