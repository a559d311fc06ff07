/*
 * Annotates a revision. Run gets the ancestor graph through itemHandler, sorts its nodes, and,
 * when a local path is given for a file, puts the working file first as the result version. It
 * then hands the list to the directory or file walker and prints performance stats in a finally
 * block. BuildAnnotationsWithBranchAndOwner turns the walker's per-line results into AnnotatedLine
 * values with owner, branch and changeset text. BuildLocalRevisionInfo creates the RevisionInfo
 * used for the working file.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Annotate
{
    internal static class AnnotateOperation
    {
        internal static List<AnnotateInfo> Run(
            RevisionInfo revInfo,
            string extension,
            string localPath,
            RepositorySpec repSpec,
            string comparisonString,
            string encodingString,
            bool bEnableStats,
            IDataDecryptor decryptor,
            IItemHandler itemHandler,
            ICmdNotifier cmdNotifier)
        {
            // A null repository or revision returns an empty list before any stats are set up.
            if (repSpec == null || revInfo == null)
                return new List<AnnotateInfo>();

            bool bIsDirectory = revInfo.Type == EnumRevisionType.enDirectory;

            var stats =
                new AnnotatePerformanceStats(cmdNotifier, bEnableStats);
            stats.Init();

            try
            {
                return CalculateAnnotations(
                    revInfo, extension, localPath, repSpec, comparisonString, encodingString,
                    bIsDirectory, decryptor, itemHandler);
            }
            finally
            {
                // Runs whether CalculateAnnotations returns or throws.
                stats.PrintStats(bIsDirectory);
            }
        }

        /// <summary>
        /// Returns one AnnotatedLine per raw annotation, in the same order; null or empty input
        /// gives an empty list.
        /// </summary>
        internal static List<AnnotatedLine> BuildAnnotationsWithBranchAndOwner(
            RepositorySpec repSpec,
            List<AnnotateInfo> rawAnnotations,
            BranchNameResolver brResolver)
        {
            if (rawAnnotations == null || rawAnnotations.Count == 0)
                return new List<AnnotatedLine>();

            List<AnnotatedLine> annotations =
                new List<AnnotatedLine>();

            foreach (AnnotateInfo info in rawAnnotations)
            {
                string owner = string.Empty;
                string branch = string.Empty;
                string changeset = string.Empty;

                if (info.Rev != null)
                {
                    owner =
                        UserInfo.Get().GetNameFromSeidOnServer(repSpec.Server, info.Rev.Owner);

                    // Checked-out revisions and those with BranchId -1, such as the one from
                    // BuildLocalRevisionInfo, keep empty branch and changeset text.
                    if (!info.Rev.CheckedOut && info.Rev.BranchId != -1)
                    {
                        branch = brResolver.GetProtectedBranchName(info.Rev.BranchId);

                        // Example: a branch resolved as "/main" with changeset 12 gives
                        // "/main#12"; changeset -1 gives empty text.
                        changeset = info.Rev.Changeset == -1 ?
                            string.Empty : string.Format("{0}#{1}", branch, info.Rev.Changeset);
                    }
                }
                else
                {
                    // A line the walker left without a revision gets an empty RevisionInfo with
                    // changeset 0 and branch 0, written back into the raw annotation; its owner,
                    // branch and changeset text stay empty.
                    info.Rev = new RevisionInfo();
                    info.Rev.Changeset = 0;
                    info.Rev.BranchId = 0;
                    info.Rev.Comment = string.Empty;
                }

                annotations.Add(new AnnotatedLine(owner, branch, changeset, info));
            }

            return annotations;
        }

        /// <summary>
        /// Id, Changeset and BranchId are -1, Hash is empty, and the owner is the current user. The
        /// timestamp and size come from the file at localPath, so that file must exist.
        /// </summary>
        internal static RevisionInfo BuildLocalRevisionInfo(RepId repId, string localPath)
        {
            RevisionInfo result = new RevisionInfo();

            result.Id = -1;
            result.RepId = repId;
            result.Changeset = -1;
            result.BranchId = -1;
            result.Owner = UserInfo.Get().GetCurrentSEID();
            result.UtcTimeStamp = BaseServices.GetLastWriteTimeUtc(localPath);
            result.Hash = HashInfo.Empty;
            result.Size = new System.IO.FileInfo(localPath).Length;

            return result;
        }

        static List<AnnotateInfo> CalculateAnnotations(
            RevisionInfo revInfo,
            string extension,
            string localPath,
            RepositorySpec repSpec,
            string comparisonString,
            string encodingString,
            bool bIsDirectory,
            IDataDecryptor decryptor,
            IItemHandler itemHandler)
        {
            int tsStart = Environment.TickCount;

            AnnotateNode rootNode = GetAnnotate(revInfo, itemHandler);

            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerObtainAncestors, tsStart);

            List<AnnotateNode> orderedNodes =
                AnnotateGraph.GetSortedNodes(rootNode);

            // Runs after sorting so the local node ends up at index 0, which the file walker reads
            // as the result version.
            AddLocalNode(localPath, orderedNodes);

            StatTimer.AddAmount(
                StatTimer.KnownAmounts.NumRevisions, orderedNodes.Count);

            if (bIsDirectory)
            {
                RepositoryInfo repInfo =
                    RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

                return AnnotateDirectoryWalker.GetAnnotations(
                    itemHandler, orderedNodes, repInfo);
            }

            CM.Client.Differences.ComparisonMethodTypes comparisonMethod;

            CM.Client.Differences.ComparisonMethod.TryGetTypeFromString(
                comparisonString, out comparisonMethod);

            return AnnotateFileWalker.GetAnnotations(
                itemHandler,
                orderedNodes,
                extension,
                localPath,
                repSpec.Server,
                comparisonMethod,
                Codice.Client.Common.EncodingManager.GetEncodingFromType(
                    encodingString),
                decryptor);
        }

        /// <summary>
        /// A negative ItemId gets a single node with an empty ancestor list instead of a call to
        /// itemHandler, so the walker treats it as a revision without ancestors.
        /// </summary>
        static AnnotateNode GetAnnotate(RevisionInfo revInfo, IItemHandler itemHandler)
        {
            if (revInfo.ItemId < 0)
            {
                AnnotateNode fileAdded = new AnnotateNode();
                fileAdded.RevInfo = revInfo;
                fileAdded.Ancestors = new List<AnnotateNode>();
                return fileAdded;
            }

            return itemHandler.GetAnnotate(revInfo);
        }

        /// <summary>
        /// Inserts a node for the working file at the front, with the current first node as its
        /// only ancestor. Nothing is added when no local path is given or when the first node is a
        /// directory.
        /// </summary>
        static void AddLocalNode(string localPath, System.Collections.IList orderedNodes)
        {
            if (string.IsNullOrEmpty(localPath))
                return;

            AnnotateNode rootRevisionNode = orderedNodes.Count > 0 ?
                orderedNodes[0] as AnnotateNode : null;

            if (rootRevisionNode != null &&
                rootRevisionNode.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                // Local changes are not considered within directory annotations
                return;
            }

            AnnotateNode localRevisionNode =
                new AnnotateNode();

            // With no other nodes, the local node keeps null Ancestors and an invalid RepId, so
            // the walker handles it as a revision without ancestors.
            if (rootRevisionNode != null)
            {
                localRevisionNode.Ancestors = new List<AnnotateNode>();
                localRevisionNode.Ancestors.Add(rootRevisionNode);
            }

            RepId repId = rootRevisionNode == null ?
                RepId.Invalid : rootRevisionNode.RevInfo.RepId;

            localRevisionNode.RevInfo = BuildLocalRevisionInfo(repId, localPath);

            orderedNodes.Insert(0, localRevisionNode);
        }

    }
}
