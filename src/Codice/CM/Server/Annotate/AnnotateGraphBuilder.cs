/*
 * Builds an annotate graph for one revision by walking its ancestors breadth-first from a data
 * provider. Each ancestor revision gets exactly one AnnotateNode, so revisions reached along
 * several paths (for example through merges) share a node and the result is a graph rather than a
 * tree. The public entry point picks the starting revision, runs the walk, and logs how long it
 * took. The mNodes index is instance state that is cleared at the start of every walk.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    public class AnnotateGraphBuilder
    {
        public AnnotateGraphBuilder(RevisionAncestorsCalculator.IDataProvider dataProvider)
        {
            mDataProvider = dataProvider;
        }

        /// <summary>
        /// Times the whole build with Environment.TickCount and logs the elapsed milliseconds. It
        /// returns null when the starting revision is not found by the provider.
        /// </summary>
        public AnnotateNode BuildAnnotateGraph(RevisionInfo revInfo)
        {
            long ticks = Environment.TickCount;

            long revisionId = GetRevisionId(revInfo);

            AnnotateNode annotateNode = BuildAnnotateGraph(revisionId);

            mAnnotateLog.DebugFormat(
                "Annotate: Getting Annotate node from changeset {0} of item id {1}: {2} ms",
                revInfo.Changeset, revInfo.ItemId, Environment.TickCount - ticks);

            return annotateNode;
        }

        private static long GetRevisionId(RevisionInfo revInfo)
        {
            // For a checked-out revision the walk starts from ParentId instead of the revision's
            // own Id.
            long revisionId = revInfo.CheckedOut ? revInfo.ParentId : revInfo.Id;
            return revisionId;
        }

        private AnnotateNode BuildAnnotateGraph(long revId)
        {
            RevisionInfo rootRev = mDataProvider.GetRevision(revId);
            if (rootRev == null)
                return null;

            // The index is cleared so that nodes from a previous call on this builder are never
            // reused as ancestors in a new graph.
            mNodes.Clear();

            AnnotateNode result = BuildAnnotateNode(rootRev);

            Queue<AnnotateNode> toCheck = new Queue<AnnotateNode>();
            toCheck.Enqueue(result);

            while (toCheck.Count > 0)
            {
                AnnotateNode node = toCheck.Dequeue();

                IList<RevisionInfo> ancestors =
                    RevisionAncestorsCalculator.GetRevisionAncestors(node.RevInfo, mDataProvider);

                foreach (RevisionInfo ancestorRev in ancestors)
                {
                    // If the ancestor already has a node, the existing node is linked and not
                    // queued again, so every revision is expanded at most once even when several
                    // descendants point to it.
                    if (mNodes.TryGetValue(ancestorRev.Id, out AnnotateNode ancestorNode))
                    {
                        node.Ancestors.Add(ancestorNode);
                        continue;
                    }

                    ancestorNode = BuildAnnotateNode(ancestorRev);
                    node.Ancestors.Add(ancestorNode);
                    toCheck.Enqueue(ancestorNode);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a node and registers it in mNodes; Dictionary.Add throws on a repeated id, so
        /// callers must check mNodes first, as the loop above does.
        /// </summary>
        private AnnotateNode BuildAnnotateNode(RevisionInfo revInfo)
        {
            AnnotateNode result = AnnotateNodeBuilder.BuildAnnotateNode(revInfo);
            mNodes.Add(revInfo.Id, result);
            return result;
        }

        private RevisionAncestorsCalculator.IDataProvider mDataProvider;
        /// <summary>
        /// Revision id to node, used to deduplicate ancestors during one walk.
        /// </summary>
        private Dictionary<long, AnnotateNode> mNodes = new Dictionary<long, AnnotateNode>();
        private static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
