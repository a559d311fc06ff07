/*
 * Retrieves the changesets of a repository, registers each one with the changeset translator and
 * records it as a replicated object. Two static helpers then work on such lists.
 * ResolveParentChangesets rewrites each parent id in place, and GetCompleteChangesets keeps only
 * the changesets flagged as complete. Registration must happen before any parent resolution and
 * before other cloners translate changeset ids through the same translator.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ChangesetsCloner
    {
        internal ChangesetsCloner(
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
        internal List<ChangesetInfo> RetrieveChangesets(uint orgId, RepId repId)
        {
            List<ChangesetInfo> changesets = mClonerQuery.GetAllChangesets(orgId, repId, mCancelableProcess);

            foreach (ChangesetInfo changeset in changesets)
            {
                // Registering fills the translator that ResolveParentChangesets and the branch,
                // label and review cloners later consult.
                mCsetTranslator.RegisterChangeset(changeset);
                mReplicatedObjects.Add(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(changeset));
            }
            return changesets;
        }

        // Parents of replicated changesets may have been assigned new object ids on the
        // target repository, so they need to be determined
        internal static void ResolveParentChangesets(List<ChangesetInfo> changesets, ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo c in changesets)
            {
                // A ParentId of exactly -1 is left unchanged and is never looked up in the
                // translator.
                if (c.ParentId == -1)
                    continue;

                // Ids below -1 are decoded by negation without the translator; for example, -42
                // becomes 42.
                if (c.ParentId < -1)
                {
                    // This is the case in which the parent changeset isn't replicated in the package.
                    c.ParentId = -c.ParentId;
                    continue;
                }

                // Every remaining id, zero or positive, is mapped through the translator that
                // RetrieveChangesets filled.
                c.ParentId = csetTranslator.TranslateChangesetIdToObjectId(c.ParentId);
            }
        }

        internal static List<ChangesetInfo> GetCompleteChangesets(List<ChangesetInfo> changesets)
        {
            List<ChangesetInfo> completeChangesets = new List<ChangesetInfo>();
            foreach (ChangesetInfo c in changesets)
            {
                // Only changesets with bIsComplete set are copied, in their original order, and
                // the input list is left untouched.
                if (c.bIsComplete)
                {
                    completeChangesets.Add(c);
                }
            }
            return completeChangesets;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
