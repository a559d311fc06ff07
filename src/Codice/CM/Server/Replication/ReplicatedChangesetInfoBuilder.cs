/*
 * Converts a local changeset record into its replication form, adding the parent changeset's GUID,
 * which the caller supplies because the record carries only the parent's numeric id.
 */
namespace Codice.CM.Server.Replication
{
    using System;

    using Codice.Client.BaseCommands.Merge;
    using Codice.CM.Common;
    using Codice.CM.Common.Merge;
    using Codice.CM.Common.Serialization;
    using Codice.LogWrapper;
    using Codice.CM.Common.Replication;

    internal static class ReplicatedChangesetInfoBuilder
    {
        /// <summary>
        /// Copies ten fields one to one, so the result holds both ParentId and ParentGUID. Nothing
        /// checks that parentGuid matches csInfo.ParentId; a Guid.Empty parent keeps the changeset
        /// out of ReplicationConnectionsData's child lists.
        /// </summary>
        internal static ReplicatedChangesetInfo Build(
            ChangesetInfo csInfo,
            Guid parentGuid)
        {
            ReplicatedChangesetInfo replicatedChangeset = new ReplicatedChangesetInfo();
            replicatedChangeset.bIsComplete = csInfo.bIsComplete;
            replicatedChangeset.BranchId = csInfo.BranchId;
            replicatedChangeset.ChangesetId = csInfo.ChangesetId;
            replicatedChangeset.Comment = csInfo.Comment;
            replicatedChangeset.GUID = csInfo.GUID;
            replicatedChangeset.Owner = csInfo.Owner;
            replicatedChangeset.ParentId = csInfo.ParentId;
            replicatedChangeset.ParentGUID = parentGuid;
            replicatedChangeset.RepId = csInfo.RepId;
            replicatedChangeset.UtcTimeStamp = csInfo.UtcTimeStamp;
            return replicatedChangeset;
        }
    }
}
