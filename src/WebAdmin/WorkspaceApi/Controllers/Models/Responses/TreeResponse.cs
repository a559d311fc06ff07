/*
 * Returns a tree of entries, each with a status, name, revision GUID under "revision", revision
 * id, size, type, optional timestamp, owner, item id and Children, which nest the same TreeEntry
 * shape to any depth.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TreeResponse
    {
        public TreeEntry Tree { get; set; }

        public class TreeEntry
        {
            public StatusType StatusType;
            /// <summary>
            /// Null content from the connected repository is left out of the output rather than
            /// written as null.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public UvcsContentInfo ContentOnUVCS;

            public string Name { get; set; }
            [JsonProperty("revision")]
            public Guid RevisionGuid { get; set; }
            public long RevisionId { get; set; }
            public long Size { get; set; }
            public DataType Type { get; set; }
            /// <summary>
            /// Unlike ContentOnUVCS, a null timestamp carries no Ignore setting here.
            /// </summary>
            public DateTime? UtcTimeStamp { get; set; }
            public List<TreeEntry> Children { get; set; }
            public string Owner { get; set; }
            public long ItemId { get; set; }

            public class UvcsContentInfo
            {
                public string Server;
                public string RepositoryName;
                public string RepositoryId;
                public int RevisionId;
                public long Size;
                public DateTime UtcTimeStamp;
            }
        }
    }
}
