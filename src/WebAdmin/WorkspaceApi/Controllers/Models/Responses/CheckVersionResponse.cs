/*
 * Returns, per file, a status, the head revision GUID under "headRevision", the head path and an
 * optional size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckVersionResponse
    {
        public List<File> Files { get; set; }

        public class File
        {
            public StatusType Status { get; set; }
            [JsonProperty("headRevision")]
            public Guid? HeadRevisionGuid { get; set; }
            public string HeadPath { get; set; }
            public long? Size { get; set; }
        }

        /// <summary>
        /// StringEnumConverter writes the EnumMember values, so OutOfDate goes out as "outofdate".
        /// Numbering starts at 1, so a Status left at its default of 0 matches no named member.
        /// </summary>
        [JsonConverter(
            typeof(StringEnumConverter))]
        public enum StatusType : byte
        {
            [EnumMember(Value = "uptodate")]
            UpToDate = 1,

            [EnumMember(Value = "outofdate")]
            OutOfDate = 2,

            [EnumMember(Value = "deleted")]
            Deleted = 3
        }
    }
}
