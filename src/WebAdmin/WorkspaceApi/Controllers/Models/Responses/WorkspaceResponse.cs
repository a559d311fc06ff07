/*
 * Describes one workspace: its name, repository GUID, owner, id, last activity date, optional
 * project GUID, repository name, connections to other repositories and shares. Several fields go
 * out under JSON names that differ from their member names, and each nested class repeats the
 * camel-case attribute so its own members are camel-cased too. A connection holds an id, name,
 * path, partial flag and a target naming the server, repository, target kind and numeric id.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkspaceResponse
    {
        [JsonProperty("name")]
        public string WorkspaceName;
        [JsonProperty("guid")]
        public Guid RepositoryGuid;
        [JsonProperty("owner")]
        public string RepositoryOwner;
        [JsonProperty("id")]
        public string RepositoryId;
        /// <summary>
        /// The key "lastActivityDate" carries RepositoryLastChangesetUtcDate; renaming the member
        /// does not change the JSON.
        /// </summary>
        [JsonProperty("lastActivityDate")]
        public DateTime RepositoryLastChangesetUtcDate;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ProjectGuid { get; set; }
        [JsonProperty("repositoryName")]
        public string RepositoryName;
        public List<UvcsConnection> UvcsConnections;
        public List<Share> Shares;

        [JsonObject(
            NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class Share
        {
            public string Name;
            public string User;
        }

        [JsonObject(
            NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class UvcsConnection
        {
            public Guid Id;
            public string Name;
            public string Path;
            public bool IsPartial;
            public ConnectionTarget Target;

            [JsonObject(
                NamingStrategyType = typeof(CamelCaseNamingStrategy))]
            public class ConnectionTarget
            {
                public string Server;
                [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
                public Guid? ProjectGuid;
                public string RepositoryId;
                public string RepositoryName;
                [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
                public Guid? RepositoryGuid;
                [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
                public string Spec;

                /// <summary>
                /// The converter writes member names as they stand, e.g. "Branch"; Branch is 0, so
                /// an unset Type goes out as Branch.
                /// </summary>
                [JsonConverter(
                    typeof(StringEnumConverter))]
                public TargetType Type;

                public int Id;

                public enum TargetType : byte
                {
                    Branch,
                    Changeset,
                    Label,
                    Shelve,
                }
            }
        }
    }
}
