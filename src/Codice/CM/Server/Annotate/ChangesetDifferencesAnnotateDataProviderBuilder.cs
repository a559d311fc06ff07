/*
 * Loads the revisions of an item and, for one revision, the sources it was merged from within a
 * given changeset. Together these form a RevisionAncestorsDataProvider used to annotate a
 * changeset's differences.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    internal static class ChangesetDifferencesAnnotateDataProviderBuilder
    {
        internal static RevisionAncestorsDataProvider Build(
            uint orgId, RepId repId, long csetId, long itemId, long revId)
        {
            long ticks = Environment.TickCount;

            CmAssert.CheckForNullParams(repId, csetId, revId);

            Dictionary<long, RevisionInfo> revisions =
                RevisionAncestorsDataProviderBuilder.BuildRevisions(orgId, repId, itemId);
            Dictionary<long, List<long>> mergesSources =
                BuildMergeSources(orgId, repId, csetId, revId, revisions);

            mAnnotateLog.DebugFormat(
                "Annotate: Time retrieving annotate info of rev id {0} on the rep {1}: {2} ms",
                revId, repId, Environment.TickCount - ticks);

            return new RevisionAncestorsDataProvider(revisions, mergesSources);
        }

        /// <summary>
        /// The result is either empty or holds a single key, revId. It is empty when revId is not
        /// among the item's revisions or was not created in csetId.
        /// </summary>
        static Dictionary<long, List<long>> BuildMergeSources(
            uint orgId, RepId repId, long csetId, long revId, Dictionary<long, RevisionInfo> revs)
        {
            Dictionary<long, List<long>> result = new Dictionary<long, List<long>>();

            if (!revs.TryGetValue(revId, out RevisionInfo revInfo))
                return result;

            if (revInfo.Changeset != csetId)
                return result;

            IList<RevisionMergeData> dbMergeDatas = DataQueryFactory.Get().GetRevisionMergeDatas(
                orgId, repId, csetId, ObjectType.ChangeSet, MergeChangeType.Merged);

            foreach (RevisionMergeData dbMerge in dbMergeDatas)
            {
                if (dbMerge.DestinationRevisionId != revId)
                    continue;

                // A merge whose source is its own destination is skipped, so the revision never
                // becomes its own ancestor.
                if (dbMerge.SourceRevisionId == dbMerge.DestinationRevisionId)
                    continue;

                // Groups all sources of the destination into one list. For example, merges 7->10
                // and 8->10 give {10: [7, 8]}.
                if (!result.TryGetValue(dbMerge.DestinationRevisionId, out List<long> mergeSources))
                {
                    mergeSources = new List<long>();
                    result.Add(dbMerge.DestinationRevisionId, mergeSources);
                }

                mergeSources.Add(dbMerge.SourceRevisionId);
            }

            return result;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
