/*
 * Builds an annotate graph for the differences of a branch. The walk is a breadth-first search
 * like the general annotate graph, but only revisions on the given branch are expanded normally.
 * Revisions on other branches are leaves unless they were replaced. Replaced revisions are linked
 * straight to the nearest ancestors that lie on the branch, skipping the intermediate off-branch
 * revisions. The data provider answers both the revision and merge questions and the
 * replaced-revision questions.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    public static class BranchDifferencesAnnotateGraphBuilder
    {
        /// <summary>
        /// Extends the ancestor provider with the two checks that decide how off-branch revisions
        /// are handled.
        /// </summary>
        public interface IDataProvider : RevisionAncestorsCalculator.IDataProvider
        {
            bool IsReplacedRevision(long revId);
            bool IsReplacedAncestorNeeded(RevisionInfo rev);
        }

        public static AnnotateNode BuildAnnotateGraphForBranchDifferences(
            long revId, long brId, IDataProvider dataProvider)
        {
            long ticks = Environment.TickCount;

            AnnotateNode result = BuildAnnotateGraph(revId, brId, dataProvider);

            mAnnotateLog.DebugFormat(
                "Annotate: Getting annotate graph for branch {0} differences from rev {1}: {2} ms",
                brId, revId, Environment.TickCount - ticks);

            return result;
        }

        /// <summary>
        /// Returns null when the root revision is not found. The node index is local, so each call
        /// builds an independent graph.
        /// </summary>
        static AnnotateNode BuildAnnotateGraph(
            long revId, long brId, IDataProvider dataProvider)
        {
            RevisionInfo rootRev = dataProvider.GetRevision(revId);
            if (rootRev == null)
                return null;

            Dictionary<long, AnnotateNode> nodes = new Dictionary<long, AnnotateNode>();

            AnnotateNode result = AnnotateNodeBuilder.BuildAnnotateNode(rootRev);
            nodes.Add(rootRev.Id, result);

            Queue<AnnotateNode> toCheck = new Queue<AnnotateNode>();
            toCheck.Enqueue(result);

            while (toCheck.Count > 0)
            {
                AnnotateNode node = toCheck.Dequeue();

                IList<RevisionInfo> ancestors = GetAncestors(node.RevInfo, brId, dataProvider);

                foreach (RevisionInfo ancestorRev in ancestors)
                {
                    // An already built node is linked and not queued again, so each revision is
                    // expanded once.
                    if (nodes.TryGetValue(ancestorRev.Id, out AnnotateNode ancestorNode))
                    {
                        node.Ancestors.Add(ancestorNode);
                        continue;
                    }

                    ancestorNode = AnnotateNodeBuilder.BuildAnnotateNode(ancestorRev);
                    nodes.Add(ancestorRev.Id, ancestorNode);
                    node.Ancestors.Add(ancestorNode);
                    toCheck.Enqueue(ancestorNode);
                }
            }

            return result;
        }

        static IList<RevisionInfo> GetAncestors(
            RevisionInfo revInfo, long brId, IDataProvider dataProvider)
        {
            // Off-branch revisions that were not replaced end the walk there by returning no
            // ancestors.
            if (revInfo.BranchId != brId)
            {
                if (!dataProvider.IsReplacedRevision(revInfo.Id))
                    return new List<RevisionInfo>();

                return GetReplacedRelevantAncestors(
                    revInfo, brId, dataProvider);
            }

            return RevisionAncestorsCalculator.GetRevisionAncestors(
                revInfo, dataProvider);
        }

        /// <summary>
        /// Searches breadth-first back from a replaced off-branch revision and collects the first
        /// revisions found on the branch. It does not search past them. Off-branch revisions that
        /// fail IsReplacedAncestorNeeded prune their part of the search. Example: R (other branch)
        /// has ancestor P (other branch, recent enough), and P has ancestor Q on the branch; the
        /// result is [Q], so R links directly to Q.
        /// </summary>
        static IList<RevisionInfo> GetReplacedRelevantAncestors(
            RevisionInfo revInfo, long brId, IDataProvider dataProvider)
        {
            IList<RevisionInfo> result = new List<RevisionInfo>();

            if (!dataProvider.IsReplacedAncestorNeeded(revInfo))
                return result;

            Dictionary<long, RevisionInfo> checkedRevs =
                new Dictionary<long, RevisionInfo>();
            Queue<RevisionInfo> toCheck = new Queue<RevisionInfo>();

            toCheck.Enqueue(revInfo);
            // The start revision is marked as visited up front so that a cycle back to it is not
            // queued again.
            checkedRevs.Add(revInfo.Id, revInfo);

            while (toCheck.Count > 0)
            {
                RevisionInfo rev = toCheck.Dequeue();

                // Branch revisions are collected but not expanded; the main builder expands them
                // later.
                if (rev.BranchId == brId)
                {
                    result.Add(rev);
                    continue;
                }

                if (!dataProvider.IsReplacedAncestorNeeded(rev))
                    continue;

                IList<RevisionInfo> ancestors =
                    RevisionAncestorsCalculator.GetRevisionAncestors(rev, dataProvider);

                foreach (RevisionInfo ancestorRev in ancestors)
                {
                    // checkedRevs prevents queuing a revision twice when several paths reach it.
                    if (checkedRevs.ContainsKey(ancestorRev.Id))
                        continue;

                    checkedRevs.Add(ancestorRev.Id, ancestorRev);
                    toCheck.Enqueue(ancestorRev);
                }
            }

            return result;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
