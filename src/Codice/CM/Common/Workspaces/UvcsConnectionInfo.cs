/*
 * Two views of a connection to a target repository. UvcsConnectionInfo is an immutable summary set
 * once through its constructor, while UvcsConnectionMetadata is a mutable record of public fields
 * that also carries the workspace tree, the changed-node tree and the fully checked directories.
 * Both name the target by server, repository id, target id and type, and hold the loaded changeset
 * id and workspace type.
 */
using System;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Workspaces
{
    public class UvcsConnectionInfo
    {
        public readonly Guid Id;
        public readonly string Name;
        public readonly string Path;
        public readonly string TargetServer;
        public readonly RepId TargetRepId;
        public readonly int TargetId;
        public readonly UvcsConnectionTargetType TargetType;
        public readonly int LoadedChangesetId;
        public readonly UvcsConnectionWorkspaceType WorkspaceType;
        public readonly int MetadataId;
        public readonly DateTime LastWriteTimeUtc;

        public UvcsConnectionInfo(
            Guid id,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            int loadedChangesetId,
            UvcsConnectionWorkspaceType workspaceType,
            int metadataId,
            DateTime lastWriteTimeUtc)
        {
            Id = id;
            Name = name;
            Path = path;
            TargetServer = targetServer;
            TargetRepId = targetRepId;
            TargetId = targetId;
            TargetType = targetType;
            LoadedChangesetId = loadedChangesetId;
            WorkspaceType = workspaceType;
            MetadataId = metadataId;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }
    }

    public class UvcsConnectionMetadata
    {
        public int Id;
        public string Server;
        public RepId RepositoryId;
        public int TargetId;
        public UvcsConnectionTargetType TargetType;
        public int LoadedChangesetId;
        public UvcsConnectionWorkspaceType WorkspaceType;
        public TreeNode WorkspaceTree;
        public WorkspaceTreeChangedNode ChangedTree;
        /// <summary>
        /// The same list type that FullyCheckedDirectoriesCache and
        /// GetRelatedMountIdsToFullyCheckedDirectories take as input.
        /// </summary>
        public System.Collections.Generic.List<Partial.FullyCheckedDirectory> FullyCheckedDirectories;

        #region Default constructor

        public UvcsConnectionMetadata()
        {
        }

        #endregion
    }
}
