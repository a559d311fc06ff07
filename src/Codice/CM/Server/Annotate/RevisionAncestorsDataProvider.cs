/*
 * Loads one item's revisions and merge links into in-memory dictionaries, so ancestor lookups
 * during annotate need no further queries. The builder reads revisions first because a merge link
 * is kept only when its destination revision is among them and carries the changeset the link
 * records. Kept links are grouped by destination revision id. The provider serves both
 * dictionaries and treats -1 and unknown ids as absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    internal class RevisionAncestorsDataProvider : RevisionAncestorsCalculator.IDataProvider
    {
        /// <summary>
        /// Counts loaded revisions only, not merge entries.
        /// </summary>
        internal int NumRevisions { get { return mRevs.Count; } }

        internal RevisionAncestorsDataProvider(
            Dictionary<long, RevisionInfo> revs,
            Dictionary<long, List<long>> mergeSources)
        {
            // Null arguments become empty dictionaries, so the lookups below never dereference
            // null and report every id as absent.
            mRevs = revs ?? new Dictionary<long, RevisionInfo>();
            mMergeSources = mergeSources ?? new Dictionary<long, List<long>>();
        }

        public RevisionInfo GetRevision(long revId)
        {
            // -1 is treated as no revision and returns null without a lookup.
            if (revId == -1)
                return null;

            if (!mRevs.TryGetValue(revId, out RevisionInfo result))
                return null;

            return result;
        }

        public List<long> GetMergeSources(long revId)
        {
            if (revId == -1)
                return null;

            // Returns the stored list itself, so a caller that changes it changes what later calls
            // see.
            if (!mMergeSources.TryGetValue(revId, out List<long> result))
                return null;

            return result;
        }

        Dictionary<long, RevisionInfo> mRevs = new Dictionary<long, RevisionInfo>();
        Dictionary<long, List<long>> mMergeSources = new Dictionary<long, List<long>>();
    }

    internal static class RevisionAncestorsDataProviderBuilder
    {
        internal static RevisionAncestorsDataProvider Build(
            uint orgId,
            RepId repId,
            long itemId)
        {
            // TickCount is captured before both queries so the debug log reports the time spent
            // loading both dictionaries.
            long start = Environment.TickCount;

            CmAssert.CheckForNullParams(repId, itemId);

            Dictionary<long, RevisionInfo> revs = BuildRevisions(orgId, repId, itemId);
            Dictionary<long, List<long>> mergeSources = BuildMergeSources(orgId, repId, itemId, revs);

            mAnnotateLog.DebugFormat(
                "Annotate: Time retrieving annotate info of item id {0} on the rep {1}: {2} ms",
                itemId, repId, Environment.TickCount - start);

            return new RevisionAncestorsDataProvider(revs, mergeSources);
        }

        internal static Dictionary<long, RevisionInfo> BuildRevisions(
            uint orgId,
            RepId repId,
            long itemId)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();

            // A null list gives an empty dictionary rather than an exception.
            IList revInfos = DataQueryFactory.Get().GetItemRevisionInfos(orgId, repId, itemId);
            if (revInfos == null)
                return result; // p.e. malformed items because of known corruption issues

            foreach (RevisionInfo revInfo in revInfos)
            {
                // Dictionary.Add throws if the data layer returns two revisions with the same id.
                result.Add(revInfo.Id, revInfo);
            }

            return result;
        }

        static Dictionary<long, List<long>> BuildMergeSources(
            uint orgId,
            RepId repId,
            long itemId,
            Dictionary<long, RevisionInfo> revs)
        {
            Dictionary<long, List<long>> result = new Dictionary<long, List<long>>();

            IList<RevisionMergeData> revMerges = DataQueryFactory.Get().GetRevisionMergeDatas(
                orgId,
                repId,
                itemId,
                ObjectType.Item,
                MergeChangeType.Merged);

            // For example, merges 4→10 and 6→10 produce the entry 10: [4, 6], and a repeated
            // source is added again.
            foreach (RevisionMergeData revMerge in revMerges)
            {
                if (!IsValidMerge(revMerge, revs))
                    continue;

                // The list is created the first time a destination appears and reused for later
                // merges into that revision.
                if (!result.TryGetValue(revMerge.DestinationRevisionId, out List<long> sources))
                {
                    sources = new List<long>();
                    result.Add(revMerge.DestinationRevisionId, sources);
                }

                sources.Add(revMerge.SourceRevisionId);
            }

            return result;
        }

        static bool IsValidMerge(RevisionMergeData revMerge, Dictionary<long, RevisionInfo> revs)
        {
            // datos corruptos donde la colección de merges sources contiene la misma rev (i.e. changeset id
            // corrupto en la tabla de revisions)
            if (revMerge.SourceRevisionId == revMerge.DestinationRevisionId)
                return false;

            // Merges into revisions not loaded for this item are dropped.
            if (!revs.TryGetValue(revMerge.DestinationRevisionId, out RevisionInfo revInfo))
                return false;

            // Corrupted data, xlink orphans
            if (revInfo.Changeset == revMerge.DestinationChangesetId)
                return true;

            // Reached when the stored revision's changeset differs from the merge's destination
            // changeset, so the link is dropped.
            return false;
        }

        /// <summary>
        /// Shared logger for the Annotate category, used for the timing message in Build.
        /// </summary>
        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
