/*
 * Binds files to save, each a path, the revision GUID under "revision" and a DataId, plus an
 * IgnoreCase flag; both GUIDs are non-nullable, so an omitted one reads as Guid.Empty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SaveItemRequest
    {
        public bool IgnoreCase;
        public List<File> Files;

        public class File
        {
            public string Path;
            [JsonProperty("revision")]
            public Guid CurrentRevisionGuid;
            public Guid DataId;
        }
    }
}
