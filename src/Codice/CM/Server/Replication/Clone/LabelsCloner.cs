/*
 * Fetches the labels of a repository as MarkerInfo objects, replaces each label's changeset id
 * with the one from the changeset translator, records the labels as replicated objects and
 * serializes them into the package. The translator lookups depend on changesets that were
 * registered earlier through the same translator instance.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class LabelsCloner
    {
        internal LabelsCloner(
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

        internal void FetchLabels(
            uint orgId,
            RepId repId,
            PackageWriter writer,
            ReplicatedDataInfo info)
        {
            List<MarkerInfo> marks = mClonerQuery.GetAllLabels(orgId, repId, mCancelableProcess);

            foreach (MarkerInfo mark in marks)
            {
                // The rewrite is done in place, so SerializeLabels writes the translated changeset
                // ids.
                mark.Changeset = mCsetTranslator.TranslateChangesetIdToObjectId(mark.Changeset);
                mReplicatedObjects.Add(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(mark));
            }

            ReplicatedObjectBuilder.StoreReplicatedObjects<MarkerInfo>(marks, mReplicatedObjects);

            writer.SerializeLabels(marks);

            // The label count is taken from the fetched list, so it is zero when the query returns
            // none.
            info.CreatedLabels = marks.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
