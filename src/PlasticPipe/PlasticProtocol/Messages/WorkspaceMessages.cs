/*
 * Request and response messages for cloud workspaces, their shares and their connections, each
 * starting with a method version. Within each class, Serialize and Deserialize handle fields in
 * the same order. List responses write -1 as a count to mean a null list, which keeps null
 * distinct from empty; any other negative count is rejected as corrupt. The larger list responses
 * work in two passes. First they gather repeated SEIDs and strings into index caches and write
 * those caches once. Then they write each item, referring to cache entries by short index. The
 * reader rebuilds the cache arrays first and resolves each index against them. Share messages
 * exist in several versions: older ones carry one user as a single SEID, newer ones a list of
 * users plus shared item ids.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCloudWorkspaceMessage : INetworkMessage
    {
        /// <summary>
        /// Left unset, it is 0, the only value Deserialize validates through
        /// DeserializeCheckVersionZero; the same holds for the other classes that declare Version
        /// without a default.
        /// </summary>
        public byte Version;
        public string Name;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(Name);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Name = reader.ReadString();
        }
    }

    /// <summary>
    /// Carries only a repository id after the version; it has the same wire layout as
    /// DeleteCloudWorkspaceMessage.
    /// </summary>
    public class CreateCloudWorkspaceResponseMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    public class DeleteCloudWorkspaceMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// Paging request: the options go as a single byte, and Offset and Count as Int32 values.
    /// </summary>
    public class ListWorkspacesMessage : INetworkMessage
    {
        public byte Version;
        public ListCloudWorkspacesOptions Options;
        public int Offset;
        public int Count;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // ListCloudWorkspacesOptions is narrowed to one byte here, and Deserialize casts that
            // byte back, so option values must fit in a byte.
            writer.WriteByte((byte)Options);
            writer.WriteInt32(Offset);
            writer.WriteInt32(Count);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Options = (ListCloudWorkspacesOptions)reader.ReadByte();
            Offset = reader.ReadInt32();
            Count = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Wire layout is: version, Total, workspace count, then, only when the count is positive, the
    /// SEID cache, the connection path cache, the target server cache, and finally each workspace.
    /// </summary>
    public class CloudWorkspaceListResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Written in place of a count to mean the list was null, so the reader can tell null from
        /// empty.
        /// </summary>
        const int NULL_LIST = -1;

        public byte Version;
        public CloudWorkspaceList CloudWorkspaceList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A null list writes only -1 where Total would go; Deserialize therefore reads a Total
            // of -1 back as a null list.
            if (CloudWorkspaceList == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            // Total is sent independently of how many workspaces follow, and it survives even when
            // Workspaces is null.
            writer.WriteInt32(CloudWorkspaceList.Total);

            if (CloudWorkspaceList.Workspaces == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            writer.WriteInt32(CloudWorkspaceList.Workspaces.Count);

            // An empty list writes no index caches, and the reader also stops right after reading
            // the count.
            if (CloudWorkspaceList.Workspaces.Count == 0)
                return;

            // First pass: each distinct SEID, connection path and target server gets a short
            // index, so repeated values cross the wire once. Target servers compare ignoring case,
            // so "Srv" and "srv" share one entry; paths compare exactly.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            Dictionary<string, short> connectionPathIndex = new Dictionary<string, short>();
            Dictionary<string, short> targetServerIndex =
                new Dictionary<string, short>(System.StringComparer.OrdinalIgnoreCase);

            foreach (CloudWorkspaceInfo workspace in CloudWorkspaceList.Workspaces)
            {
                IndexWorkspaceSeids(workspace, seidIndex);
                IndexUvcsConnectionPathsAndServers(
                    workspace.UvcsConnections, connectionPathIndex, targetServerIndex);
            }

            // The caches must precede every workspace, because the reader needs the full arrays
            // before it can resolve the indexes that each workspace refers to.
            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
            SerializeStringIndexCache.SerializeIndex(connectionPathIndex, writer);
            SerializeStringIndexCache.SerializeIndex(targetServerIndex, writer);

            // Second pass: each workspace is written using the indexes assigned in the first pass,
            // in the same list order.
            foreach (CloudWorkspaceInfo workspace in CloudWorkspaceList.Workspaces)
            {
                SerializeWorkspace(
                    workspace, seidIndex, connectionPathIndex, targetServerIndex, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int total = reader.ReadInt32();

            // -1 in the Total position means the whole list was null, and nothing else follows it.
            if (total == NULL_LIST)
            {
                CloudWorkspaceList = null;
                return;
            }

            CloudWorkspaceList = new Codice.CM.Common.Workspaces.CloudWorkspaceList();
            CloudWorkspaceList.Total = total;

            int size = reader.ReadInt32();

            // -1 here leaves Workspaces null while keeping the Total already read.
            if (size == NULL_LIST)
                return;

            if (size < 0)
                throw new System.IO.InvalidDataException("Invalid number of workspaces: " + size);

            CloudWorkspaceList.Workspaces = new List<CloudWorkspaceInfo>();

            // Zero workspaces gives an empty list with no caches to read, matching the early
            // return in Serialize.
            if (size == 0)
                return;

            // The caches are read in the order they were written: SEIDs, then connection paths,
            // then target servers.
            SEID[] seidIndex = SerializeSeids.DeserializeSeidArray(reader);
            string[] connectionPathIndex = SerializeStringIndexCache.DeserializeIndex(reader);
            string[] targetServerIndex = SerializeStringIndexCache.DeserializeIndex(reader);

            for (int i = 0; i < size; i++)
            {
                CloudWorkspaceList.Workspaces.Add(
                    DeserializeWorkspace(
                        seidIndex, connectionPathIndex, targetServerIndex, reader));
            }
        }

        /// <summary>
        /// The SEID cache receives the owner of the workspace repository and every share user, so
        /// WorkspaceRepository must be non-null. Null Shares only skips the share users.
        /// </summary>
        static void IndexWorkspaceSeids(
            CloudWorkspaceInfo workspace, Dictionary<SEID, short> seidIndex)
        {
            SerializeSeids.IndexSeid(workspace.WorkspaceRepository.Owner, seidIndex);

            if (workspace.Shares == null)
                return;

            foreach (WorkspaceShareInfo share in workspace.Shares)
            {
                SerializeSeids.IndexSeid(share.User, seidIndex);
            }            
        }

        /// <summary>
        /// A null connection list adds nothing; otherwise each connection contributes its path and
        /// its target server to the separate caches.
        /// </summary>
        static void IndexUvcsConnectionPathsAndServers(
            List<UvcsConnectionInfo> uvcsConnections,
            Dictionary<string, short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex)
        {
            if (uvcsConnections == null)
                return;

            foreach (UvcsConnectionInfo uvcsConnection in uvcsConnections)
            {
                SerializeStringIndexCache.IndexString(uvcsConnection.Path, connectionPathIndex);
                SerializeStringIndexCache.IndexString(uvcsConnection.TargetServer, targetServerIndex);
            }
        }

        /// <summary>
        /// Per workspace, writes the repository info with SEIDs as cache indexes, then the shares,
        /// then the connections; DeserializeWorkspace reads them in that order.
        /// </summary>
        static void SerializeWorkspace(
            CloudWorkspaceInfo workspace,
            Dictionary<SEID, short> seidIndex,
            Dictionary<string, short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepositoryInfoWithSeidIndex(
                workspace.WorkspaceRepository, seidIndex, writer);

            SerializeShares(workspace.Shares, seidIndex, writer);
            SerializeUvcsConnections(
                workspace.UvcsConnections, connectionPathIndex, targetServerIndex, writer);
        }

        /// <summary>
        /// Writes a count (or -1 for null), then the name and user index of each share. The
        /// repository id is not repeated per share, because the reader takes it from the enclosing
        /// workspace.
        /// </summary>
        static void SerializeShares(
            List<WorkspaceShareInfo> shares,
            Dictionary<SEID, short> seidIndex,
            PlasticBinaryWriter writer)
        {
            if (shares == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            writer.WriteInt32(shares.Count);

            foreach (WorkspaceShareInfo share in shares)
            {
                writer.WriteString(share.Name);
                SerializeSeids.SerializeSeidIndex(share.User, seidIndex, writer);
            }
        }

        /// <summary>
        /// Uses the same -1-for-null convention as shares; each connection's path and target server
        /// go as cache indexes.
        /// </summary>
        static void SerializeUvcsConnections(
            List<UvcsConnectionInfo> uvcsConnections,
            Dictionary<string,short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex,
            PlasticBinaryWriter writer)
        {
            if (uvcsConnections == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            writer.WriteInt32(uvcsConnections.Count);

            foreach (UvcsConnectionInfo uvcsConnection in uvcsConnections)
            {
                SerializeUvcsConnection.SerializeWithIndexes(
                    uvcsConnection, connectionPathIndex, targetServerIndex, writer);
            }
        }

        static CloudWorkspaceInfo DeserializeWorkspace(
            SEID[] seidIndex,
            string[] connectionPathIndex,
            string[] targetServerIndex,
            PlasticBinaryReader reader)
        {
            CloudWorkspaceInfo result = new CloudWorkspaceInfo();

            result.WorkspaceRepository =
                ObjectSerialization.DeserializeRepositoryInfoWithSeidIndex(seidIndex, reader);

            // Each share receives the workspace repository id read just above, which is why
            // SerializeShares does not write it.
            result.Shares = DeserializeShares(result.WorkspaceRepository.Id, seidIndex, reader);
            result.UvcsConnections =
                DeserializeUvcsConnections(connectionPathIndex, targetServerIndex, reader);

            return result;
        }

        /// <summary>
        /// -1 returns null, any other negative count throws, and zero returns an empty list.
        /// </summary>
        static List<WorkspaceShareInfo> DeserializeShares(
            RepId repId, SEID[] seidIndex, PlasticBinaryReader reader)
        {
            int sharesSize = reader.ReadInt32();

            if (sharesSize == NULL_LIST)
                return null;

            if (sharesSize < 0)
                throw new System.IO.InvalidDataException("Invalid number of shares: " + sharesSize);

            List<WorkspaceShareInfo> shares = new List<WorkspaceShareInfo>();

            if (sharesSize == 0)
                return shares;

            for (int i = 0; i < sharesSize; i++)
            {
                string name = reader.ReadString();
                SEID user = SerializeSeids.DeserializeSeidFromIndex(seidIndex, reader);

                shares.Add(new WorkspaceShareInfo(repId, name, user));
            }

            return shares;
        }

        /// <summary>
        /// Mirrors SerializeUvcsConnections, with the same handling of null, negative and empty
        /// counts.
        /// </summary>
        static List<UvcsConnectionInfo> DeserializeUvcsConnections(
            string[] connectionPathIndex,
            string[] targetServerIndex,
            PlasticBinaryReader reader)
        {
            int uvcsConnectionsSize = reader.ReadInt32();

            if (uvcsConnectionsSize == NULL_LIST)
                return null;

            if (uvcsConnectionsSize < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid number of connections: " + uvcsConnectionsSize);

            List<UvcsConnectionInfo> uvcsConnections =
                new List<UvcsConnectionInfo>();

            if (uvcsConnectionsSize == 0)
                return uvcsConnections;

            for (int i = 0; i < uvcsConnectionsSize; i++)
            {
                uvcsConnections.Add(
                    SerializeUvcsConnection.DeserializeWithIndexes(
                        connectionPathIndex, targetServerIndex, reader));
            }

            return uvcsConnections;
        }
    }

    /// <summary>
    /// Version 0 writes the repository id, name and one user SEID. Version 1 adds the SharedItemIds
    /// list. Version 2 drops the single SEID and instead sends the full Users list after
    /// SharedItemIds.
    /// </summary>
    public class ShareCloudWorkspaceMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 2, the layout in which every user in Users is sent.
        /// </summary>
        public byte Version = 2;

        public RepId RepId;
        public string Name;
        public List<SEID> Users;
        public List<long> SharedItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Name);

            // Versions 0 and 1 carry only the first user, so Users needs at least one entry, and
            // any further users are not sent.
            if (Version < 2)
            {
                SerializedSecurityObjectManager.SerializeSEID(
                    Users[0], writer);
            }

            if (Version == 0)
                return;

            SerializeListOfLongs.Serialize(SharedItemIds, writer);

            if (Version == 1)
                return;

            // In version 2 the user list comes last, after the shared item ids.
            SerializeListOfSeids.Serialize(Users, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Accepts versions 0 through 2, matching the three layouts that Serialize can produce.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Name = reader.ReadString();

            // Older versions rebuild Users as a one-element list, so callers see a list whatever
            // the version.
            if (Version < 2)
            {
                Users = new List<SEID>(1)
                {
                    SerializedSecurityObjectManager.DeserializeSEID(reader)
                };
            }

            if (Version == 0)
                return;

            // For version 0 the method returns before this point, leaving SharedItemIds null.
            SharedItemIds = SerializeListOfLongs.Deserialize(reader);

            if (Version == 1)
                return;

            Users = SerializeListOfSeids.Deserialize(reader);
        }
    }

    /// <summary>
    /// Version 0 writes the repository id and one user SEID. Version 1 writes the repository id,
    /// the Users list, then SharedItemIds, which is the reverse order from
    /// ShareCloudWorkspaceMessage.
    /// </summary>
    public class DeleteWorkspaceShareMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, the list-based layout.
        /// </summary>
        public byte Version = 1;

        public RepId RepId;
        public List<SEID> Users;
        public List<long> SharedItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // Version 0 sends only Users[0] and no item ids, so Users must hold at least one
            // entry.
            if (Version == 0)
            {
                SerializedSecurityObjectManager.SerializeSEID(
                    Users[0], writer);

                return;
            }

            SerializeListOfSeids.Serialize(Users, writer);
            SerializeListOfLongs.Serialize(SharedItemIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // In version 0, SharedItemIds stays null and Users holds the single SEID that was
            // read.
            if (Version == 0)
            {
                Users = new List<SEID>(1)
                {
                    SerializedSecurityObjectManager.DeserializeSEID(reader)
                };

                return;
            }

            Users = SerializeListOfSeids.Deserialize(reader);
            SharedItemIds = SerializeListOfLongs.Deserialize(reader);
        }
    }

    /// <summary>
    /// Wire layout: version, then a count (-1 for null), then the SEID cache and, for each share,
    /// its repository id, name and user index.
    /// </summary>
    public class WorkspaceShareListResponseMessage : INetworkMessage
    {
        const int NULL_LIST = -1;

        public byte Version;
        public List<WorkspaceShareInfo> WorkspaceShares;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (WorkspaceShares == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            writer.WriteInt32(WorkspaceShares.Count);

            // An empty list writes no SEID cache; Deserialize likewise returns before reading one.
            if (WorkspaceShares.Count == 0)
                return;

            // Each share user is indexed once, so a user appearing in several shares is written as
            // a short index after the cache.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();

            foreach (WorkspaceShareInfo share in WorkspaceShares)
            {
                SerializeSeids.IndexSeid(share.User, seidIndex);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);

            foreach (WorkspaceShareInfo share in WorkspaceShares)
            {
                // Each share writes its own repository id here, because there is no enclosing
                // workspace record to take it from.
                SerializedObjectManager.SerializeRepId(
                    share.RepositoryId, writer);

                writer.WriteString(share.Name);
                SerializeSeids.SerializeSeidIndex(share.User, seidIndex, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int sharesCount = reader.ReadInt32();

            if (sharesCount == NULL_LIST)
            {
                WorkspaceShares = null;
                return;
            }

            // Counts below -1 are rejected as corrupt, while zero yields an empty list.
            if (sharesCount < 0)
                throw new System.IO.InvalidDataException("Invalid number of shares: " + sharesCount);

            WorkspaceShares = new List<WorkspaceShareInfo>();

            if (sharesCount == 0)
                return;

            SEID[] seidIndex = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < sharesCount; i++)
            {
                RepId repId = SerializedObjectManager.DeserializeRepId(reader);
                string name = reader.ReadString();
                SEID user = SerializeSeids.DeserializeSeidFromIndex(seidIndex, reader);

                WorkspaceShares.Add(new WorkspaceShareInfo(repId, name, user));
            }
        }
    }

    public class GetWorkspaceShareMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    /// <summary>
    /// A null share is signalled by writing RepId.Invalid in place of the repository id, with no
    /// name or user after it.
    /// </summary>
    public class WorkspaceShareResponseMessage : INetworkMessage
    {
        public byte Version;
        public WorkspaceShareInfo WorkspaceShare;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (WorkspaceShare == null)
            {
                SerializedObjectManager.SerializeRepId(RepId.Invalid, writer);
                return;
            }

            SerializedObjectManager.SerializeRepId(
                WorkspaceShare.RepositoryId, writer);

            writer.WriteString(WorkspaceShare.Name);

            SerializedSecurityObjectManager.SerializeSEID(
                WorkspaceShare.User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId repId = SerializedObjectManager.DeserializeRepId(reader);

            // Any share whose repository id equals RepId.Invalid is therefore read back as null.
            if (RepId.Invalid.Equals(repId))
            {
                WorkspaceShare = null;
                return;
            }

            // Arguments evaluate left to right, so the name is read before the SEID, matching the
            // order Serialize writes them.
            WorkspaceShare = new WorkspaceShareInfo(
                repId,
                reader.ReadString(),
                SerializedSecurityObjectManager.DeserializeSEID(reader));
        }
    }

    /// <summary>
    /// Deserialize and Serialize both handle the fields in declaration order, and TargetType is
    /// narrowed to one byte on the wire.
    /// </summary>
    public class CreateUvcsConnectionMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public string Name;
        public string Path;
        public string TargetServer;
        public RepId TargetRepId;
        public int TargetId;
        public UvcsConnectionTargetType TargetType;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Name = reader.ReadString();
            Path = reader.ReadString();
            TargetServer = reader.ReadString();
            TargetRepId = SerializedObjectManager.DeserializeRepId(reader);
            TargetId = reader.ReadInt32();
            TargetType = (UvcsConnectionTargetType)reader.ReadByte();
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Name);
            writer.WriteString(Path);
            writer.WriteString(TargetServer);
            SerializedObjectManager.SerializeRepId(TargetRepId, writer);
            writer.WriteInt32(TargetId);
            writer.WriteByte((byte)TargetType);
        }
    }

    /// <summary>
    /// Identifies the connection to delete by its repository id and a GUID, written through the
    /// SerializedObjectManager helpers in the same order on both sides.
    /// </summary>
    public class DeleteUvcsConnectionMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public System.Guid Id;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Id = SerializedObjectManager.DeserializeGUID(reader);
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Id, writer);
        }
    }
}
