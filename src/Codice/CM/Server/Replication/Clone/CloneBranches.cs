/*
 * Clones a repository's branches into a replication package: each branch has its changeset field
 * translated through the shared ChangesetTranslator and is recorded in ReplicatedObjects, with its
 * ACL and its owner's repository seid id, before the whole list is serialized.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneBranches
    {
        internal static void Fetch(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            PackageWriter writer,
            ReplicatedDataInfo info,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            List<BranchInfo> branches =
                clonerQuery.GetAllBranches(
                    orgId, repId, cancelableProcess);

            foreach (BranchInfo branch in branches)
            {
                // The Changeset value is overwritten on the branch object itself, so the
                // serialized branch carries the translated id rather than the one read from the
                // query.
                branch.Changeset = csetTranslator.TranslateChangesetIdToObjectId(branch.Changeset);

                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                        branch.Id,
                        branch.GUID,
                        cachedSeidQuery.GetRepositorySeidId(branch.Owner),
                        branch.FIdAcl));
            }

            writer.SerializeBranches(branches);
            info.CreatedBranches = new List<BranchInfo>();
        }
    }
}
