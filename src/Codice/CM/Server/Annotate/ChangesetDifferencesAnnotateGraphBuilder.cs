/*
 * Builds a shallow annotate graph for a changeset's differences: the root revision plus, if the
 * root belongs to that changeset, one level of direct ancestors.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    public static class ChangesetDifferencesAnnotateGraphBuilder
    {
        public static AnnotateNode BuildAnnotateGraphForChangesetDifferences(
            long revId, long csetId, RevisionAncestorsCalculator.IDataProvider dataProvider)
        {
            long ticks = Environment.TickCount;

            AnnotateNode result = BuildAnnotateGraph(revId, csetId, dataProvider);

            mAnnotateLog.DebugFormat(
                "Annotate: Getting annotate graph for changeset {0} differences from rev {1}: {2} ms",
                csetId, revId, Environment.TickCount - ticks);

            return result;
        }

        static AnnotateNode BuildAnnotateGraph(
            long revId, long csetId, RevisionAncestorsCalculator.IDataProvider dataProvider)
        {
            RevisionInfo rootRev = dataProvider.GetRevision(revId);
            if (rootRev == null)
                return null;

            AnnotateNode result = AnnotateNodeBuilder.BuildAnnotateNode(rootRev);

            // A root revision from another changeset is returned with no ancestors.
            if (rootRev.Changeset != csetId)
                return result;

            IList<RevisionInfo> ancestors = RevisionAncestorsCalculator.GetRevisionAncestors(
                rootRev, dataProvider);

            foreach (RevisionInfo ancestorRev in ancestors)
            {
                // Ancestor nodes are new and never expanded, so the graph is at most two levels
                // deep.
                result.Ancestors.Add(AnnotateNodeBuilder.BuildAnnotateNode(ancestorRev));
            }

            return result;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
