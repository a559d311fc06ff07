/*
 * Decides whether a checkin onto dstCset first needs a merge from srcCset, answering yes only when
 * the two changesets come out unconnected. The checks run in order: identical changesets, then the
 * sources of the pending merge links, and only then a walk of the repository's merge connections.
 * For that walk, pending merges are grafted onto the loaded graph through a virtual changeset on
 * the destination branch, so links not yet stored still count. A null connections provider, or one
 * that returns null, leaves the pair unconnected.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Checkin
{
    public static class MergeNeededChecker
    {
        public static bool IsMergeNeeded(
            uint orgId,
            RepId repId,
            long srcCset,
            long dstCset,
            long dstBrId,
            PendingMergeLink[] pendingMergeLinks,
            IMergeConnectionsProvider connectionsProvider)
        {
            return ConnectionType.Unconnected ==
                   CalculateConnection(
                       orgId,
                       repId,
                       srcCset,
                       dstCset,
                       dstBrId,
                       pendingMergeLinks,
                       connectionsProvider);
        }

        internal static ConnectionType CalculateConnection(
            uint orgId,
            RepId repId,
            long srcCset,
            long dstCset,
            long dstBrId,
            PendingMergeLink[] pendingMergeLinks,
            IMergeConnectionsProvider connectionsProvider)
        {
            if (dstCset == srcCset)
                return ConnectionType.SameChangeset;

            // Any pending link whose source is srcCset counts, whatever its merge type. For
            // example, srcCset 12 with a pending cherrypick from 12 gives AlreadyMerge without
            // loading any connections.
            if (IsMerged(GetMergeCsets(pendingMergeLinks), srcCset))
                return ConnectionType.AlreadyMerge;

            // Loaded only once the earlier checks have not decided the answer.
            MergeConnectionsData connections =
                connectionsProvider != null ?
                connectionsProvider.GetMergeConnections(
                    orgId,
                    repId,
                    MergeOptions.Recursive | MergeOptions.Merge) :
                null;

            if (IsConnected(dstCset, srcCset, dstBrId, pendingMergeLinks, connections))
                return ConnectionType.Descendant;

            return ConnectionType.Unconnected;
        }

        static long[] GetMergeCsets(PendingMergeLink[] pendingMergeLinks)
        {
            // A null array maps to null, which IsMerged treats as nothing merged.
            if (pendingMergeLinks == null)
                return null;

            long[] result = new long[pendingMergeLinks.Length];

            for (int i = 0; i < result.Length; i++)
            {
                PendingMergeLink pendingMergeLink = pendingMergeLinks[i];
                result[i] = pendingMergeLink.SourceChangesetId;
            }

            return result;
        }

        static bool IsMerged(long[] mergedCsets, long headCset)
        {
            if (mergedCsets == null)
                return false;

            foreach (long merged in mergedCsets)
            {
                if (merged == headCset)
                    return true;
            }

            return false;
        }

        static bool IsConnected(
            long dstCset,
            long srcCset,
            long dstBrId,
            PendingMergeLink[] pendingMergeLinks,
            MergeConnectionsData connections)
        {
            if (connections == null)
                return false;

            ConnectedRevisionsDataProvider connRevisionsProvider =
                new ConnectedRevisionsDataProvider(connections);

            // Without pending links, the query runs against dstCset itself. With them, dstCset is
            // replaced by the virtual changeset's id.
            if (pendingMergeLinks != null && pendingMergeLinks.Length != 0)
            {
                dstCset = AddVirtualLocalCset(dstCset, dstBrId, connRevisionsProvider);
                AddPendingMergeLinks(dstCset, pendingMergeLinks, connRevisionsProvider);
            }

            ConnectedRevisions<long, MergeLink> connectedRevisions = new ConnectedRevisions<long, MergeLink>(
                connRevisionsProvider);

            // True here means srcCset is an ancestor of the possibly virtual destination, which
            // the caller reports as Descendant.
            return connectedRevisions.IsChangesetParentOf(srcCset, dstCset, false);
        }

        static long AddVirtualLocalCset(
            long dstCset,
            long dstBrId,
            ConnectedRevisionsDataProvider connRevisionsProvider)
        {
            // The virtual changeset sits on dstBrId with dstCset as its parent and the current
            // time, and uses Int64.MaxValue as both Id and CsetId. That value is what the ancestry
            // query then runs against.
            MergeChangeset fakeLocalCset = new MergeChangeset();

            fakeLocalCset.BranchId = dstBrId;
            fakeLocalCset.ParentId = dstCset;
            fakeLocalCset.UtcTicks = (ulong)SystemDateTime.GetDateTime().Ticks;
            fakeLocalCset.Id = Int64.MaxValue;
            fakeLocalCset.CsetId = Int64.MaxValue;

            connRevisionsProvider.AddCset(fakeLocalCset);

            return fakeLocalCset.CsetId;
        }

        static void AddPendingMergeLinks(
            long dstCset,
            PendingMergeLink[] pendingMergeLinks,
            ConnectedRevisionsDataProvider connRevisionsProvider)
        {
            foreach (PendingMergeLink pendingMergeLink in pendingMergeLinks)
            {
                // Only plain merges add a graph edge; cherrypick, subtractive and interval links
                // add none. Example: a pending merge from 7 onto dstCset 10 adds the edge 7 →
                // virtual changeset, and if srcCset 5 is an ancestor of 7 the result is
                // Descendant.
                if (pendingMergeLink.MergeType != MergeType.Merge)
                    continue;

                MergeLink mergeLink = new MergeLink();
                mergeLink.SrcCsetId = pendingMergeLink.SourceChangesetId;
                mergeLink.DstCsetId = dstCset;

                connRevisionsProvider.AddMergeLink(mergeLink);
            }
        }

        /// <summary>
        /// Reads the repository's merge connections from the data layer, and is exposed as
        /// DefaultConnectionsProvider.
        /// </summary>
        class MergeConnectionsProvider : IMergeConnectionsProvider
        {
            public MergeConnectionsData GetMergeConnections(
                uint orgId,
                RepId repId,
                MergeOptions options)
            {
                return DataQueryFactory.Get().GetMergeConnections(
                    orgId, repId, options);
            }
        }

        internal static readonly IMergeConnectionsProvider DefaultConnectionsProvider = 
            new MergeConnectionsProvider();

        internal enum ConnectionType
        {
            /// <summary>
            /// The source cset is the same that the destination cset
            /// </summary>
            SameChangeset,
            /// <summary>
            /// The source cset is already merged to the destination cset 
            /// </summary>
            AlreadyMerge,
            /// <summary>
            /// The destination cset is a descendant of the source cset
            /// </summary>
            Descendant,
            /// <summary>
            /// The source cset and the destination cset are not connected
            /// </summary>
            Unconnected
        }

        /// <summary>
        /// Supplies the merge connection graph to IsMergeNeeded. A null provider skips the graph
        /// check.
        /// </summary>
        public interface IMergeConnectionsProvider
        {
            MergeConnectionsData GetMergeConnections(
                uint orgId,
                RepId repId,
                MergeOptions options);
        }
    }
}
