/*
 * Loads a repository's changesets for cloning and rewrites their parent references. Fetch
 * registers every changeset with the ChangesetTranslator and records it in ReplicatedObjects
 * without an ACL, returning the list instead of writing it; ResolveParentChangesets then rewrites
 * each ParentId in place using a translator passed in by the caller.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneChangesets
    {
        internal static List<ChangesetInfo> Fetch(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            List<ChangesetInfo> changesets =
                clonerQuery.GetAllChangesets(
                    orgId, repId, cancelableProcess);

            foreach (ChangesetInfo changeset in changesets)
            {
                // Registration happens before the changeset is added to replicatedObjects, in the
                // order the query returned them.
                csetTranslator.RegisterChangeset(changeset);

                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                        changeset.Id,
                        changeset.GUID,
                        cachedSeidQuery.GetRepositorySeidId(changeset.Owner)));
            }

            return changesets;
        }

        internal static void ResolveParentChangesets(
            List<ChangesetInfo> changesets,
            ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo fullChangeset in changesets)
            {
                // A ParentId of exactly -1 is left as it is.
                if (fullChangeset.ParentId == -1)
                    continue;

                // A value below -1 is negated and kept without translation; for example, -5
                // becomes 5.
                if (fullChangeset.ParentId < -1)
                {
                    fullChangeset.ParentId = -fullChangeset.ParentId;
                    continue;
                }

                // Any other value, zero included, is replaced by the translator's result.
                fullChangeset.ParentId =
                    csetTranslator.TranslateChangesetIdToObjectId(
                        fullChangeset.ParentId);
            }
        }
    }
}
