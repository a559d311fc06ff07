/*
 * Reports a workspace version and a list of changes, each with a change type, path, optional
 * source path, data type, optional new cloud-workspace content, old content from the connected
 * repository, and new and old protection values. The two content shapes are nested inside Change
 * and differ from the same-named ones in IncomingChangesResponse: here neither has a last editor,
 * and only the cloud one has a revision GUID.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StatusResponse
    {
        public WorkspaceVersionResponse WorkspaceVersion;
        public List<Change> Changes;

        public class Change
        {
            public StatusChangeType ChangeType;
            public string Path;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string SourcePath;

            public DataType DataType;

            /// <summary>
            /// Ignore leaves each null member out of the output, so a change carries only the sides
            /// and protection values that were set on it.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public CloudWorkspaceContentInfo NewContentOnCloudWorkspace;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public UvcsContentInfo OldContentOnUVCS;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? NewFsProtection;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? OldFsProtection;

            public class CloudWorkspaceContentInfo
            {
                public Guid WorkspaceGuid;
                public string WorkspaceRepositoryName;
                public string WorkspaceRepositoryId;
                public int RevisionId;
                public Guid RevisionGuid;
                public long Size;
                public DateTime UtcTimeStamp;
                public long ItemId;
            }

            public class UvcsContentInfo
            {
                public string Server;
                public string RepositoryName;
                public string RepositoryId;
                public int RevisionId;
                public long Size;
                public DateTime UtcTimeStamp;
                public long ItemId;
            }
        }
    }
}
