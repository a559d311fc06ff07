/*
 * Returns, per saved path, the new revision GUID under "revision" and the new size under "size";
 * the explicit names replace the member names NewRevisionGuid and NewSize.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SaveItemResponse
    {
        public List<File> Files { get; set; }

        public class File
        {
            public string Path { get; set; }
            [JsonProperty("revision")]
            public Guid NewRevisionGuid { get; set; }
            [JsonProperty("size")]
            public long NewSize { get; set; }
        }
    }
}
