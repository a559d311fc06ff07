/*
 * Orders the revision nodes reachable from a starting node through their Ancestors links, using a
 * per-node weight that grows along each path. A breadth-first walk gives every newly seen ancestor
 * its child's weight plus one. When an already weighted ancestor is reached over a longer path,
 * GraphBalance raises it and the weighted ancestors above it. Once any weight has been raised, the
 * rest of the queue is re-sorted by weight before it continues. All reached nodes are then
 * returned in ascending weight through a WeightComparer that reads the same dictionary.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Annotate
{
    public class AnnotateGraph
    {
        public static List<AnnotateNode> GetSortedNodes(AnnotateNode node)
        {
            if (node == null)
                return new List<AnnotateNode>();

            // WeightComparer holds this dictionary itself, so the weights it reads while sorting
            // are the latest ones.
            Dictionary<AnnotateNode, int> nodesWeight = new Dictionary<AnnotateNode, int>();
            Queue<AnnotateNode> queue = new Queue<AnnotateNode>();
            WeightComparer comparer = new WeightComparer(nodesWeight);

            nodesWeight.Add(node, 0);
            queue.Enqueue(node);
            // The flag is never reset, so after the first raise the queue is re-sorted on every
            // later iteration that leaves more than one node queued.
            bool isSortNeeded = false;

            while (queue.Count > 0)
            {
                AnnotateNode current = queue.Dequeue();
                int weight;
                // The weight is read at dequeue time, so any raise from GraphBalance after the
                // node was enqueued is taken into account.
                if (current.Ancestors == null || !nodesWeight.TryGetValue(current, out weight))
                    continue;

                weight++;
                foreach (AnnotateNode ancestor in current.Ancestors)
                {
                    // Example: S has ancestors A and B, and A's ancestor is also B; A and B both
                    // enter at 1, then dequeuing A gives weight 2, so B is raised to 2 and sorts
                    // after A.
                    if (nodesWeight.ContainsKey(ancestor))
                    {
                        isSortNeeded = GraphBalance(ancestor, nodesWeight, weight)
                            || isSortNeeded;
                        continue;
                    }
                    nodesWeight.Add(ancestor, weight);
                    queue.Enqueue(ancestor);
                }

                if (!isSortNeeded || queue.Count <= 1)
                    continue;

                // The queue is rebuilt in weight order so that nodes with lower weights are
                // expanded first.
                List<AnnotateNode> newQueue = new List<AnnotateNode>(queue);
                newQueue.Sort(comparer);
                queue = new Queue<AnnotateNode>(newQueue);
            }

            // The starting node enters with weight 0 and every other node with at least 1; ties
            // keep no guaranteed order because List.Sort is unstable.
            List<AnnotateNode> result = new List<AnnotateNode>(nodesWeight.Keys);
            result.Sort(comparer);
            return result;
        }

        /// <summary>
        /// Returns true whenever the node's weight was raised, including when it has no ancestors,
        /// and false when its weight was already at least newWeight.
        /// </summary>
        static bool GraphBalance(AnnotateNode node,
            Dictionary<AnnotateNode, int> weights, int newWeight)
        {
            int weight;
            if (!weights.TryGetValue(node, out weight))
                weight = 0;

            if (weight >= newWeight)
                return false;

            weights[node] = newWeight;

            if (node.Ancestors == null)
                return true;

            Queue<AnnotateNode> queue = new Queue<AnnotateNode>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                AnnotateNode current = queue.Dequeue();
                if (current.Ancestors == null)
                    continue;

                int weightCurrent;
                if (!weights.TryGetValue(current, out weightCurrent))
                    weightCurrent = 0;

                weightCurrent++;

                foreach (AnnotateNode ancestor in current.Ancestors)
                {
                    // Ancestors with no weight yet are skipped: they get a weight when the main
                    // walk reaches them.
                    if (!weights.ContainsKey(ancestor) ||
                        weights[ancestor] >= weightCurrent)
                    {
                        continue;
                    }

                    weights[ancestor] = weightCurrent;
                    // Contains keeps a node from being queued twice while it is still waiting.
                    if (!queue.Contains(ancestor))
                        queue.Enqueue(ancestor);
                }
            }
            return true;
        }
    }
}
