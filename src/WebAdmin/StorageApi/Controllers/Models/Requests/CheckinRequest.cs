/*
 * Check-in request body holding a branch, a base changeset, the file list, the resulting changeset
 * Guid, a comment and an IgnoreCase flag, all with camelCase JSON names.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckinRequest
    {
        public Guid BranchGuid;
        public Guid BaseChangesetGuid;
        public List<File> Files;
        public Guid ResultChangesetGuid;
        public string Comment;
        public bool IgnoreCase;

        public enum ChangeType : byte
        {
            Change = 0,
            Delete = 1,
        }

        public class File
        {
            public string Path;
            public Guid DataId;
            /// <summary>
            /// StringEnumConverter makes ChangeType travel as Change or Delete rather than as the
            /// byte values 0 or 1.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public ChangeType ChangeType { get; set; }
        }
    }
}
