/*
 * Attributes each line of a file's result version to the revision that introduced it, walking a
 * revision graph whose first node is the result version. GetAnnotations downloads the needed
 * revisions to temporary files and reads the first node's file as the result. It then visits the
 * nodes in order. For each node, ProcessFileRevision diffs it against each ancestor, projects the
 * node's line mapping onto that ancestor, and credits the node with lines that differ from every
 * ancestor. The shared auxInfoByNode dictionary carries each reached node's text and its mappings
 * to result lines until that node's own visit; a node not yet reached when visited is skipped.
 * Lines still unresolved at the end go to the initial revision, then to other revisions without
 * ancestors, then to one fallback revision, and the finally block deletes the temporary files.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Client.BaseCommands.Annotate.File;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Annotate
{
    public class AnnotateFileWalker
    {
        /// <summary>
        /// Same as the overload below, with no decryptor passed to the downloads.
        /// </summary>
        internal static List<AnnotateInfo> GetAnnotations(
            IItemHandler itemHandler,
            System.Collections.IList orderedNodes,
            string extension,
            string localPath,
            string server,
            ComparisonMethodTypes comparisonMethod,
            Encoding encodingMethod)
        {
            return GetAnnotations(itemHandler,
                orderedNodes,
                extension,
                localPath,
                server,
                comparisonMethod,
                encodingMethod,
                null);
        }

        /// <summary>
        /// Returns one AnnotateInfo per line of the first node's file, each with the revision
        /// chosen for it. Mappings throughout are lists whose entry i is the index in the returned
        /// list that line i of some revision became, or -1.
        /// </summary>
        internal static List<AnnotateInfo> GetAnnotations(
            IItemHandler itemHandler,
            System.Collections.IList orderedNodes,
            string extension,
            string localPath,
            string server,
            ComparisonMethodTypes comparisonMethod,
            Encoding encodingMethod,
            IDataDecryptor decryptor)
        {
            // Revision Id to temporary file path. It is filled while downloads are queued, before
            // they run, so the finally block deletes every queued file even if the batch fails.
            Dictionary<long,string> downloadedFiles =
                new Dictionary<long, string>();

            try
            {
                DownloadFiles(
                    itemHandler, server, orderedNodes, extension, downloadedFiles, decryptor);

                Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode = 
                    new Dictionary<AnnotateNode, FileAncestorInfo>();

                List<AnnotateInfo> linesInfo =
                    GetInitialAnnotateFileInfo(
                        orderedNodes,
                        downloadedFiles,
                        localPath,
                        auxInfoByNode,
                        comparisonMethod,
                        encodingMethod);

                // Counts result lines whose Rev is still null. Every attribution decrements it, so
                // the fallback phases below are skipped or stop early once it reaches zero.
                int pendingLines = linesInfo.Count;
                RevisionInfo rootRevision = null;
                // Revisions without ancestors, each with its mapping from its own lines to result
                // lines, filled by ProcessFileRevision.
                Dictionary<RevisionInfo, List<int>> terminalRevs =
                    new Dictionary<RevisionInfo, List<int>>();

                // A node's entry is added when a descendant processed earlier reaches it, so the
                // order must put descendants before ancestors for the walk to reach them.
                foreach (AnnotateNode node in orderedNodes)
                {
                    ProcessFileRevision(
                        node,
                        downloadedFiles,
                        localPath,
                        ref rootRevision,
                        terminalRevs,
                        linesInfo,
                        auxInfoByNode,
                        ref pendingLines,
                        comparisonMethod,
                        encodingMethod);

                    // For memory saving, not needed anymore after processing
                    auxInfoByNode.Remove(node);
                }

                ///
                /// In case some original line could not be matched with a result version
                ///

                // Check original started file
                if (pendingLines > 0 && rootRevision != null)
                {
                    int tsStart = StatTimer.GetTime();

                    // rootRevision is set only in the same step that adds it to terminalRevs, so
                    // this lookup finds its mapping. Removing it afterwards keeps the loop below
                    // from giving it lines a second time.
                    FillPendingLinesInfo(
                        rootRevision,
                        terminalRevs[rootRevision],
                        linesInfo,
                        ref pendingLines);

                    terminalRevs.Remove(rootRevision);

                    StatTimer.UpdateTimer(
                        StatTimer.KnownTimers.timerOriginalEntries, tsStart);
                }

                // Check result version terminal nodes
                if (pendingLines > 0)
                {
                    int tsStart = StatTimer.GetTime();

                    // A line mapped by several terminal revisions goes to the first one enumerated
                    // that maps it.
                    foreach (KeyValuePair<RevisionInfo, List<int>> pair in terminalRevs)
                    {
                        FillPendingLinesInfo(
                            pair.Key,
                            pair.Value,
                            linesInfo,
                            ref pendingLines);

                        if (pendingLines == 0)
                            break;
                    }

                    StatTimer.UpdateTimer(
                        StatTimer.KnownTimers.timerTerminalEntries, tsStart);
                }

                // Check last revision
                if (pendingLines > 0)
                {
                    // Lines that no mapping reaches are given wholesale to rootRevision or, when
                    // there is none, to the last node in order. This overload does not touch
                    // pendingLines because nothing reads it afterwards.
                    RevisionInfo lastRev = rootRevision;

                    if (lastRev == null && orderedNodes.Count > 0)
                        lastRev = ((AnnotateNode)orderedNodes[orderedNodes.Count - 1]).RevInfo;

                    if (lastRev != null)
                        FillPendingLinesInfo(lastRev, linesInfo);
                }

                return linesInfo;
            }
            finally
            {
                foreach (string downloadedFile in downloadedFiles.Values)
                {
                    BaseServices.DeleteTmpFile(downloadedFile);
                }
            }
        }

        /// <summary>
        /// Queues one download per distinct revision Id, then runs the batch with DownloadAll.
        /// Checked-out revisions are skipped because GetRevisionFile reads them from the local path
        /// instead.
        /// </summary>
        static void DownloadFiles(
            IItemHandler itemHandler,
            string server,
            System.Collections.IList orderedNodes,
            string extension,
            Dictionary<long, string> downloadedFiles,
            IDataDecryptor decryptor)
        {
            FileDownloader fileDownloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(),
                false,
                true,
                null);

            foreach (AnnotateNode node in orderedNodes)
            {
                if (node.RevInfo.CheckedOut ||
                    downloadedFiles.ContainsKey(node.RevInfo.Id))
                    continue;

                // The temporary file takes the given extension, or ".txt" when none is given.
                string outFile = BaseServices.GetTmpFilePathWithExtension(
                    extension == null ? ".txt" : extension);

                // save the revision that we want to download
                fileDownloader.Download(
                    server, node.RevInfo.RepId, node.RevInfo.Id,
                    node.RevInfo.Size, node.RevInfo.Hash, node.RevInfo.Type,
                    outFile, itemHandler, decryptor);

                downloadedFiles.Add(node.RevInfo.Id, outFile);
            }

            fileDownloader.DownloadAll();

            // A purged revision has its output file overwritten with empty text, so it is read as
            // empty content.
            foreach (DownloadFileInfo fileInfo in fileDownloader.GetDownloadedFileInfos())
            {
                if (!fileInfo.bIsPurged)
                    continue;

                System.IO.File.WriteAllText(fileInfo.outputfile, "");
            }
        }

        /// <summary>
        /// Reads the first node's file as the result version and creates one AnnotateInfo per line
        /// with its text and no revision yet. It needs at least one node. The identity mapping,
        /// where line i maps to result line i, registers that node in auxInfoByNode, which is how
        /// ProcessFileRevision gets its starting point.
        /// </summary>
        static List<AnnotateInfo> GetInitialAnnotateFileInfo(
            System.Collections.IList orderedNodes,
            Dictionary<long, string> downloadedFiles,
            string localFile,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode,
            ComparisonMethodTypes comparisonMethod,
            Encoding encodingMethod)
        {
            AnnotateNode currentNode = orderedNodes[0] as AnnotateNode;

            int tsStart = StatTimer.GetTime();

            string revisionFile = GetRevisionFile(
                downloadedFiles, currentNode.RevInfo, localFile);

            // An encoding that EncodingManager finds for this file replaces encodingMethod only
            // inside this method; ancestor files are read with the caller's encoding.
            Encoding encodingStore = Codice.Client.Common.EncodingManager.GetEncoding(revisionFile);
            if (encodingStore != null)
                encodingMethod = encodingStore;

            TextFile file = new TextFile(revisionFile, comparisonMethod, encodingMethod);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerReadFile, tsStart);

            List<int> nodeMapping = new List<int>(file.NumElements);
            List<AnnotateInfo> linesInfo = new List<AnnotateInfo>(file.NumElements);

            for (int i = 0; i < file.NumElements; i++)
            {
                AnnotateInfo info = new AnnotateInfo();
                info.Content = file.GetString(i);

                nodeMapping.Add(i);

                linesInfo.Add(info);
            }

            AddAncestorInfo(currentNode, nodeMapping, file, auxInfoByNode);

            return linesInfo;
        }

        /// <summary>
        /// Gives rev every unresolved result line that appears anywhere in mapping and decrements
        /// pendingLines once per line. Each unresolved line scans the whole mapping, so the cost is
        /// result lines times mapping length.
        /// </summary>
        static void FillPendingLinesInfo(
            RevisionInfo rev,
            IList<int> mapping,
            System.Collections.IList linesInfo,
            ref int pendingLines)
        {
            for (int i = 0; i < linesInfo.Count; i++)
            {
                AnnotateInfo lineInfo = linesInfo[i] as AnnotateInfo;
                if (lineInfo.Rev != null)
                    continue;

                foreach (int mapped in mapping)
                {
                    if (mapped != i)
                        continue;

                    lineInfo.Rev = rev;
                    pendingLines--;
                    break;
                }
            }
        }

        /// <summary>
        /// Final fallback: every line still without a revision gets the revision passed in, which
        /// the caller may have taken from the last node rather than the root.
        /// </summary>
        static void FillPendingLinesInfo(
            RevisionInfo rootRevision,
            System.Collections.IList linesInfo)
        {
            foreach (AnnotateInfo lineInfo in linesInfo)
            {
                if (lineInfo.Rev != null)
                    continue;

                lineInfo.Rev = rootRevision;
            }
        }

        /// <summary>
        /// Resolves one node: it reduces the node's mappings to one and diffs the node against each
        /// ancestor. Each ancestor is registered with its projected mapping so its own visit can
        /// continue the walk. The node is credited with the unresolved result lines that every
        /// ancestor lacks.
        /// </summary>
        static void ProcessFileRevision(
            AnnotateNode node,
            Dictionary<long, string> downloadedFiles,
            string localFile,
            ref RevisionInfo root,
            Dictionary<RevisionInfo, List<int>> terminalRevs,
            List<AnnotateInfo> linesInfo,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode,
            ref int pendingLines,
            ComparisonMethodTypes comparisonMethod,
            Encoding encodingMethod)
        {
            FileAncestorInfo auxInfo;
            // A node that no processed descendant reached has no entry and contributes nothing.
            if (!auxInfoByNode.TryGetValue(node, out auxInfo))
                return;

            // Entry i is the result line that line i of this node's file became, or -1.
            List<int> nodeMapping =  GetNodeMapping(
                node, auxInfoByNode, linesInfo, comparisonMethod);

            if (node.Ancestors == null || node.Ancestors.Count == 0)
            {
                // Is first revision
                terminalRevs.Add(node.RevInfo, nodeMapping);

                // Only a revision with ParentId -1 becomes the root used by the first fallback;
                // other revisions without ancestors are kept in terminalRevs only.
                if (node.RevInfo.ParentId == -1)
                    root = node.RevInfo;

                return;
            }

            // Result line index to the number of ancestors for which that line is added or
            // changed.
            Dictionary<int, int> newLines = new Dictionary<int, int>();

            foreach (AnnotateNode ancestorNode in node.Ancestors)
            {
                if (ancestorNode.RevInfo.Hash.IsEmpty)
                {
                    // Ancestor file doesn't exist, must be a checkin new
                    continue;
                }

                // An ancestor skipped above still counts in node.Ancestors.Count, but it adds
                // nothing to any line's count in newLines.
                int tsStart = StatTimer.GetTime();

                TextFile ancestorFile = new TextFile(
                    GetRevisionFile(downloadedFiles, ancestorNode.RevInfo, localFile),
                    comparisonMethod, encodingMethod);

                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerReadFile, tsStart);

                tsStart = StatTimer.GetTime();

                // The ancestor is the base side and this node's file is the compare side.
                DiffCollection diffs = FileDiff.CalculateDifferences(ancestorFile, auxInfo.File);

                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerDifferences, tsStart);

                tsStart = StatTimer.GetTime();

                List<int> ancestorMapping = CalculateAncestorMapping(
                    nodeMapping,
                    diffs,
                    ancestorFile.NumElements);

                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerMapping, tsStart);

                tsStart = StatTimer.GetTime();

                // Count the number of times the ancestors contribute to the same line
                CalculateNewLines(nodeMapping, diffs, newLines);

                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerNewEntries, tsStart);

                AddAncestorInfo(
                    ancestorNode, ancestorMapping, ancestorFile, auxInfoByNode);
            }

            // For example, with two ancestors, a line changed against both reaches a count of 2
            // and is credited here with IsMergeDstRev true. A line changed against only one
            // reaches a count of 1 and is left for that ancestor's side of the walk.
            foreach (KeyValuePair<int, int> pair in newLines)
            {
                // Avoid considering, as a new line, the lines which have its content
                // by only one ancestor in the case of multiple parents
                if (pair.Value != node.Ancestors.Count)
                    continue;

                AnnotateInfo lineInfo = linesInfo[pair.Key];
                // A line already credited by a node processed earlier keeps that revision.
                if (lineInfo.Rev != null)
                    continue;

                lineInfo.Rev = node.RevInfo;
                lineInfo.IsMergeDstRev = node.Ancestors.Count > 1;
                pendingLines--;
            }
        }

        /// <summary>
        /// Reduces a node's stored mappings to one. It first blanks entries for result lines that
        /// already have a revision and returns early once a single mapping is left; otherwise it
        /// removes duplicates and lets MappingMerger combine the rest. The stored lists are edited
        /// in place, and the merged result replaces them.
        /// </summary>
        static List<int> GetNodeMapping(
            AnnotateNode node,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode,
            List<AnnotateInfo> linesInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            FileAncestorInfo auxInfo;
            if (!auxInfoByNode.TryGetValue(node, out auxInfo))
                return new List<int>();

            // Blanking first can make mappings that differed only in now-annotated lines
            // identical, so RemoveDuplicates below can collapse them.
            MappingCleaner.CleanAlreadyAnnotatedLines(auxInfo.Mappings, linesInfo);

            if (auxInfo.Mappings.Count == 1)
            {
                return auxInfo.Mappings[0];
            }

            MappingCleaner.RemoveDuplicates(auxInfo.Mappings);

            if (auxInfo.Mappings.Count == 1)
            {
                return auxInfo.Mappings[0];
            }

            List<int> mergedMapping =
                MappingMerger.GetMergedMapping(
                    auxInfo.Mappings, linesInfo, comparisonMethod);

            auxInfo.Mappings.Clear();
            auxInfo.Mappings.Add(mergedMapping);

            return mergedMapping;
        }

        /// <summary>
        /// The first visit creates the entry and keeps that TextFile. A later visit from another
        /// descendant reuses the stored file and adds its mapping only when it differs from every
        /// stored one.
        /// </summary>
        static void AddAncestorInfo(
            AnnotateNode ancestorNode,
            List<int> ancestorMapping,
            TextFile ancestorFile,
            Dictionary<AnnotateNode, FileAncestorInfo> auxInfoByNode)
        {
            FileAncestorInfo auxInfo;
            if (!auxInfoByNode.TryGetValue(ancestorNode, out auxInfo))
            {
                auxInfo = new FileAncestorInfo();
                auxInfo.Mappings = new List<List<int>>();
                auxInfo.File = ancestorFile;

                auxInfoByNode.Add(ancestorNode, auxInfo);
            }

            if (!MappingDuplicatedChecker.IsDifferentToAll(
                ancestorMapping, auxInfo.Mappings))
                return;

            // Just add the mapping if the ancestor has been evaluated more than once
            // with different mapping (because of different target versions)
            auxInfo.Mappings.Add(ancestorMapping);
        }

        /// <summary>
        /// Projects the node's mapping onto the ancestor's lines. Entry i is the result line for
        /// ancestor line i, or -1 where a replaced or removed line sits. lineDisplacement converts an
        /// ancestor index into a node index.
        /// </summary>
        protected static List<int> CalculateAncestorMapping(
            List<int> linesPositionsMapping,
            DiffCollection diffs,
            int ancestorLines)
        {
            List<int> ancestorMapping = new List<int>(ancestorLines);

            // With no differences, ancestor lines match node lines one for one, so the node
            // mapping is copied.
            if (diffs == null || diffs.Count == 0)
            {
                for (int i = 0; i < linesPositionsMapping.Count; i++)
                {
                    ancestorMapping.Add(linesPositionsMapping[i]);
                }
                return ancestorMapping;
            }

            int diffIndex = -1;
            int nextDiffPosition;
            int lineDisplacement = 0;
            DifferenceType diffType = DifferenceType.Removed;

            GetNextAvailableDiff(
                diffs, 0, ref diffIndex, ref lineDisplacement, ref diffType, out nextDiffPosition);

            for (int i = 0; i < ancestorLines; i++)
            {
                if (i == nextDiffPosition && diffType != DifferenceType.Added)
                {
                    ancestorMapping.Add(-1);

                    if (diffType == DifferenceType.Removed)
                        lineDisplacement--;

                    GetNextAvailableDiff(
                        diffs, i + 1, ref diffIndex, ref lineDisplacement, ref diffType, out nextDiffPosition);

                    continue;
                }

                // Ancestor lines past the end of the node mapping map to -1.
                if (i + lineDisplacement < linesPositionsMapping.Count)
                {
                    ancestorMapping.Add(linesPositionsMapping[i + lineDisplacement]);
                }
                else
                {
                    ancestorMapping.Add(-1);
                }

                if (i == nextDiffPosition && diffType == DifferenceType.Added)
                {
                    GetNextAvailableDiff(
                        diffs, i + 1, ref diffIndex, ref lineDisplacement, ref diffType, out nextDiffPosition);
                }
            }

            return ancestorMapping;
        }

        /// <summary>
        /// Moves diffIndex to the next diff whose 0-based base position is at or after
        /// basePosistion. lineDisplacement rises by one for each Added diff stepped past. Past the
        /// last diff the position becomes int.MaxValue, so no later line matches.
        /// </summary>
        static void GetNextAvailableDiff(
            DiffCollection diffs,
            int basePosistion,
            ref int diffIndex,
            ref int lineDisplacement,
            ref DifferenceType diffType,
            out int diffPosition)
        {
            do
            {
                // The increment is for the diff being left, so each Added diff adds one exactly
                // once, including Added diffs stepped over because they lie before basePosistion.
                if (diffIndex != -1 && diffType == DifferenceType.Added)
                    lineDisplacement++;

                diffIndex++;

                if (diffIndex >= diffs.Count)
                {
                    diffPosition = int.MaxValue;
                    return;
                }

                // BasePosition is 1-based. An Added diff with BasePosition 0 gives -1, is stepped
                // over on the first call, and so shifts every ancestor line by one.
                diffPosition = diffs[diffIndex].BasePosition -1;
                diffType = diffs[diffIndex].DiffType;
            }
            while (diffPosition < basePosistion);
        }

        /// <summary>
        /// For each Added or Changed diff, takes the node line at its 1-based ComparePosition,
        /// follows the node mapping to a result line, and increments that line's count; lines that
        /// map to -1 are ignored. ProcessFileRevision calls it once per ancestor, so the counts add
        /// up across ancestors.
        /// </summary>
        static void CalculateNewLines(
            IList<int> linesPositionsMapping,
            DiffCollection diffs,
            Dictionary<int, int> newLines)
        {
            if (diffs == null)
                return;

            foreach (ItemDiff diff in diffs)
            {
                if (diff.DiffType == DifferenceType.Removed)
                    continue;

                int nodePosition = linesPositionsMapping[diff.ComparePosition-1];
                if (nodePosition == -1)
                    continue;

                int ancestorsCounter;
                if (newLines.TryGetValue(nodePosition, out ancestorsCounter))
                {
                    newLines[nodePosition] = ancestorsCounter + 1;
                }
                else
                {
                    newLines.Add(nodePosition, 1);
                }
            }
        }

        /// <summary>
        /// A checked-out revision reads the working file when a local path was given. Other
        /// revisions use the downloaded file for their Id, and the method returns null when neither
        /// applies.
        /// </summary>
        static string GetRevisionFile(
            Dictionary<long, string> downloadedFiles,
            RevisionInfo revInfo,
            string localFile)
        {
            if (revInfo.CheckedOut && localFile != null)
            {
                return localFile;
            }

            string downloadedFile;
            if (downloadedFiles.TryGetValue(
                revInfo.Id, out downloadedFile))
            {
                return downloadedFile;
            }

            return null;
        }

        /// <summary>
        /// Per-node state kept from when a node is reached until it is processed: its parsed text
        /// and each distinct mapping from its lines to result lines.
        /// </summary>
        class FileAncestorInfo
        {
            internal TextFile File;
            internal List<List<int>> Mappings;
        }
    }
}
