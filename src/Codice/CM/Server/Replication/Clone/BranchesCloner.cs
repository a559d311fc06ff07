/*
 * Fetches the branches of a repository, rewrites each branch's changeset reference through the
 * changeset translator, records each branch as a replicated object and serializes the list into
 * the package. The translation uses the mapping that ChangesetsCloner.RetrieveChangesets builds
 * through RegisterChangeset, so when both cloners share one translator, changesets must be
 * retrieved first.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class BranchesCloner
    {
        internal BranchesCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCsetTranslator = csetTranslator;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchBranches(
            uint orgId,
            RepId repId,
            PackageWriter writer,
            ReplicatedDataInfo info)
        {
            List<BranchInfo> branches = mClonerQuery.GetAllBranches(orgId, repId, mCancelableProcess);
            foreach (BranchInfo branch in branches)
            {
                // The Changeset field is overwritten in place, so the serialized list carries the
                // translated id instead of the id returned by the query.
                branch.Changeset = mCsetTranslator.TranslateChangesetIdToObjectId(branch.Changeset);
                mReplicatedObjects.Add(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(branch));
            }

            writer.SerializeBranches(branches);

            info.CreatedBranches = new List<BranchInfo>();
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
