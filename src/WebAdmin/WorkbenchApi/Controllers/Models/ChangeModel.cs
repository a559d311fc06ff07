/*
 * JSON shape of one changed item, with camelCase names; the Src-prefixed properties hold a second
 * set of path, revision, size and timestamp, and the nullable ones may be null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChangeModel
    {
        public string Path { get; set; }
        public Guid Revision { get; set; }
        public long? Size { get; set; }
        public DateTime? Timestamp { get; set; }

        public string SrcPath { get; set; }
        public Guid? SrcRevision { get; set; }
        public long? SrcSize { get; set; }
        public DateTime? SrcTimestamp { get; set; }

        public WorkspaceApi.Controllers.Models.Responses.DataType Type { get; set; }
    }
}
