/*
 * Works out, for each entry of a directory revision, which revision in an ordered graph of
 * directory revisions last introduced it, and returns one AnnotateInfo per entry sorted by name.
 * GetAnnotations lists the entries of the first node and marks every entry as pending. For each
 * node that has ancestors, ProcessDirRevision diffs the node's children against each ancestor's
 * children, and an entry is claimed when it changed relative to all of them. Entries that stay
 * pending fall back to the parentless root revision and then to the other ancestor-less revisions.
 * Directory listings are fetched through GetDirContent, which caches them per revision id for the
 * whole call.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Differences;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Annotate
{
    internal static class AnnotateDirectoryWalker
    {
        /// <summary>
        /// orderedNodes[0] must be the revision whose entries are annotated; an empty list throws
        /// ArgumentOutOfRangeException on the first access.
        /// </summary>
        internal static List<AnnotateInfo> GetAnnotations(IItemHandler itemHandler,
            List<AnnotateNode> orderedNodes, RepositoryInfo repInfo)
        {
            // Listings are keyed by revision id, so a revision that shows up as node, ancestor and
            // fallback is downloaded only once.
            Dictionary<long, ChildItem[]> directoriesContent = new Dictionary<long, ChildItem[]>();
            // Ancestor-less nodes whose ParentId is -1 go to rootRev; every other ancestor-less
            // node is collected here as a later fallback.
            List<RevisionInfo> terminalRevs = new List<RevisionInfo>();
            RevisionInfo rootRev = null;

            AnnotateNode firstNode = orderedNodes[0];
            ChildItem[] rootContent = GetDirContent(itemHandler, repInfo.Id,
                firstNode.RevInfo.Id, directoriesContent);

            // Each entry name maps to its index in entriesInfo, and a name is removed once a
            // revision is attributed to it; a duplicate child name would make Add throw.
            Dictionary<string, int> pendingEntries = new Dictionary<string, int>(rootContent.Length);
            List<AnnotateInfo> entriesInfo = new List<AnnotateInfo>(rootContent.Length);
            for (int i = 0; i < rootContent.Length; i++)
            {
                AnnotateInfo info = new AnnotateInfo();
                info.Content = rootContent[i].Name;
                entriesInfo.Add(info);
                pendingEntries.Add(info.Content, i);
            }

            // Nodes are handled in list order, so an entry is attributed to the first node in that
            // order whose diff shows it changed against every one of its ancestors.
            foreach (AnnotateNode node in orderedNodes)
            {
                ProcessDirRevision(itemHandler, node, directoriesContent, repInfo.Id,
                    entriesInfo, pendingEntries, ref rootRev, terminalRevs);
            }

            // Pending entries that still exist in the root revision's listing are attributed to
            // the root.
            if (pendingEntries.Count > 0 && rootRev != null)
            {
                int timer = StatTimer.GetTime();
                FillPendingEntries(itemHandler, rootRev, repInfo.Id,
                    directoriesContent, pendingEntries, entriesInfo);
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerOriginalEntries, timer);
            }

            // Terminal revisions are tried in the order they were collected, and the loop stops as
            // soon as nothing is pending.
            if (pendingEntries.Count > 0)
            {
                int timer = StatTimer.GetTime();
                foreach (RevisionInfo rev in terminalRevs)
                {
                    FillPendingEntries(itemHandler, rev, repInfo.Id,
                        directoriesContent, pendingEntries, entriesInfo);
                    if (pendingEntries.Count == 0)
                        break;
                }
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerTerminalEntries, timer);
            }

            // The entries were built in listing order, so they are reordered by name before being
            // returned.
            entriesInfo.Sort(new DirectoriesEntriesComparer());
            return entriesInfo;
        }

        static void FillPendingEntries(
            IItemHandler itemHandler,
            RevisionInfo rev,
            RepId repId,
            Dictionary<long, ChildItem[]> directoriesContent,
            Dictionary<string, int> pendingEntries,
            List<AnnotateInfo> entriesInfo)
        {
            ChildItem[] content = GetDirContent(itemHandler, repId, rev.Id, directoriesContent);

            // The keys are copied because entries are removed from pendingEntries while it is
            // being walked.
            List<string> toDelete = new List<string>(pendingEntries.Keys);
            foreach (string key in toDelete)
            {
                foreach (ChildItem item in content)
                {
                    if (item.Name.Equals(key))
                    {
                        int index;
                        // The lookup also gives the entry's slot in entriesInfo, and break stops
                        // scanning the listing once the name is matched.
                        if (pendingEntries.TryGetValue(key, out index))
                        {
                            entriesInfo[index].Rev = rev;
                            pendingEntries.Remove(key);
                            break;
                        }
                    }
                }
            }
        }

        static void ProcessDirRevision(
            IItemHandler itemHandler,
            AnnotateNode node,
            Dictionary<long, ChildItem[]> directoriesContent,
            RepId repId,
            List<AnnotateInfo> entriesInfo,
            Dictionary<string, int> pendingEntries,
            ref RevisionInfo root,
            List<RevisionInfo> terminalRevs)
        {
            // A node without ancestors has nothing to diff against, so it is only recorded as root
            // or terminal for the fallback passes.
            if (node.Ancestors == null || node.Ancestors.Count == 0)
            {
                if (node.RevInfo.ParentId == -1)
                    root = node.RevInfo;
                else
                    terminalRevs.Add(node.RevInfo);

                return;
            }

            // Counts, per pending name, how many ancestors report a change for it.
            Dictionary<string, int> newEntries = new Dictionary<string, int>();
            ChildItem[] dir = GetDirContent(itemHandler, repId, node.RevInfo.Id, directoriesContent);
            // A node with more than one ancestor is a merge destination, and entries it claims are
            // flagged that way.
            bool isMergeDstRev = node.Ancestors.Count > 1;

            foreach (AnnotateNode ancestor in node.Ancestors)
            {
                ChildItem[] baseDir = GetDirContent(itemHandler, repId,
                    ancestor.RevInfo.Id, directoriesContent);

                int timer = StatTimer.GetTime();
                List<ChildrenItemChange> changes = DirectoryDiff.CalculateDirectoryChanges(baseDir, dir);
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerDifferences, timer);

                timer = StatTimer.GetTime();
                CalculateNewEntries(changes, newEntries, pendingEntries);
                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerNewEntries, timer);
            }

            foreach (KeyValuePair<string, int> newEntry in newEntries)
            {
                int count;
                // An entry is claimed only if every ancestor reported it changed: with two
                // ancestors, "a.txt" changed against both counts 2 and is claimed, but changed
                // against one counts 1 and stays pending for a later node or a fallback.
                if (newEntry.Value != node.Ancestors.Count ||
                    !pendingEntries.TryGetValue(newEntry.Key, out count))
                    continue;

                AnnotateInfo info = entriesInfo[count];
                info.Rev = node.RevInfo;
                info.IsMergeDstRev = isMergeDstRev;
                pendingEntries.Remove(newEntry.Key);
            }
        }

        static void CalculateNewEntries(List<ChildrenItemChange> diffs,
            Dictionary<string, int> newEntries, Dictionary<string, int> pendingEntries)
        {
            if (diffs == null)
                return;

            foreach (ChildrenItemChange diff in diffs)
            {
                // Permission-only and Undefined changes do not count as changing an entry, and
                // changes to names that are no longer pending are ignored.
                if (diff.Type == ChildrenItemChangeType.Undefined ||
                    diff.Type == ChildrenItemChangeType.ModifiedFilePerm ||
                    !pendingEntries.ContainsKey(diff.Name))
                {
                    continue;
                }

                int count;
                if (newEntries.TryGetValue(diff.Name, out count))
                {
                    newEntries[diff.Name] = count + 1;
                    continue;
                }

                newEntries.Add(diff.Name, 1);
            }
        }

        static ChildItem[] GetDirContent(IItemHandler itemHandler,
            RepId repId, long revId, Dictionary<long, ChildItem[]> directoriesContent)
        {
            ChildItem[] result;
            // On a cache hit nothing is fetched and no download statistics are recorded.
            if (directoriesContent.TryGetValue(revId, out result))
                return result;

            int timer = StatTimer.GetTime();
            result = itemHandler.GetRevisionChildren(repId, revId);
            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetObjectData, timer);

            // The downloaded amount is measured as the number of children returned.
            StatTimer.AddAmount(StatTimer.KnownAmounts.DownloadedDataSize, result.Length);

            directoriesContent.Add(revId, result);
            return result;
        }
    }
}
