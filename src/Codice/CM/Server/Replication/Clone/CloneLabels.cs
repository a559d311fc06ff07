/*
 * Clones a repository's labels into the package, translating each label's changeset through the
 * shared ChangesetTranslator and recording the label in ReplicatedObjects, with its ACL and its
 * owner's repository seid id, before the list is serialized and its count is stored.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneLabels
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
            List<MarkerInfo> labels =
                clonerQuery.GetAllLabels(orgId, repId, cancelableProcess);

            foreach (MarkerInfo label in labels)
            {
                // The translated id replaces Changeset on the label object itself, and that
                // modified object is what SerializeLabels writes.
                label.Changeset = csetTranslator.TranslateChangesetIdToObjectId(label.Changeset);

                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                        label.Id,
                        label.GUID,
                        cachedSeidQuery.GetRepositorySeidId(label.Owner),
                        label.FIdAcl));
            }

            writer.SerializeLabels(labels);
            info.CreatedLabels = labels.Count;
        }
    }
}
