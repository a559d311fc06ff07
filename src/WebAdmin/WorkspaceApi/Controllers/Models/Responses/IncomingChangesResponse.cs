/*
 * Describes a workspace version with a list of changes, each carrying content details from the
 * connected repository, file conflicts that pair that content with the cloud workspace's own copy,
 * and path-and-reason conflicts. The two content shapes both hold repository, item and revision
 * ids with size, timestamp and last editor; only the cloud one has a revision GUID, and only the
 * other has a base revision and protection values. Only the outer class carries the camel-case
 * attribute.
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
    public class IncomingChangesResponse
    {
        public WorkspaceVersionResponse WorkspaceVersion;
        public List<Change> Changes;

        public List<FileConflict> FileConflicts;
        public List<ErrorMessageModel> Conflicts;

        public class UvcsContentInfo
        {
            public string Server;
            public string RepositoryName;
            public string RepositoryId;
            public long ItemId;
            public int RevisionId;
            public int? BaseRevisionId;

            /// <summary>
            /// Ignore drops a null protection value from the output instead of writing null, and
            /// the same holds for BaseFsProtection below.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? FsProtection;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? BaseFsProtection;

            public long Size;
            public DateTime UtcTimeStamp;
            public string LastEditedBy;
        }

        public class CloudWorkspaceContentInfo
        {
            public Guid WorkspaceGuid;
            public string WorkspaceRepositoryName;
            public string WorkspaceRepositoryId;
            public long ItemId;
            public int RevisionId;
            public Guid RevisionGuid;
            public long Size;
            public DateTime UtcTimeStamp;
            public string LastEditedBy;
        }

        public class Change
        {
            /// <summary>
            /// Change has no JsonObject attribute of its own, so the outer camel-case strategy does
            /// not reach its members; their key names follow whatever serializer settings are in
            /// effect.
            /// </summary>
            public Type ChangeType;
            public DataType DataType;
            public string Path;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string SourcePath;

            public UvcsContentInfo ContentOnUVCS;

            /// <summary>
            /// The converter writes member names as they stand, e.g. "Added"; None is 0, so an
            /// unset ChangeType goes out as "None".
            /// </summary>
            [JsonConverter(
                typeof(StringEnumConverter))]
            public enum Type
            {
                None = 0,
                Added = 1,
                Deleted = 2,
                Moved = 3,
                Changed = 4
            }
        }

        public class FileConflict
        {
            public DataType DataType;
            public string Path;

            public UvcsContentInfo ContentOnUVCS;
            public CloudWorkspaceContentInfo ContentOnCloudWorkspace;
        }
    }
}
