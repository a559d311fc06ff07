/*
 * Collects the new file data attached to a changed tree, gives each item a fresh repository id and
 * uploads them all through FileUploader. The ids come from one batch call on the caller-supplied
 * IPlasticOperations.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.Commands.Tree;
using Codice.GitRepo.Data;
using Codice.GitRepo.Data.Upload;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public static class GitDataUploader
    {
        /// <summary>
        /// Lets callers decide how new ids are allocated. GetNewRepositoryIds must return at least
        /// size ids, which are used in order.
        /// </summary>
        public interface IPlasticOperations
        {
            List<long> GetNewRepositoryIds(int size);
        }

        internal static void UploadChangedData(
            RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            TreeChangedNode chgTree,
            IPlasticOperations plasticOperations)
        {
            IList<GitPullerNewDataCheckinData> newData = GetNewData(chgTree);

            UploadNewData(repInfo, hashAlgorithmType, newData, plasticOperations);
        }

        /// <summary>
        /// Walks the tree breadth-first from the root and keeps only nodes whose CheckinData is
        /// GitPullerNewDataCheckinData. A null tree gives an empty list. The result follows the
        /// walk: the root's data first, then its children's, then its grandchildren's.
        /// </summary>
        static IList<GitPullerNewDataCheckinData> GetNewData(
            TreeChangedNode chgTree)
        {
            List<GitPullerNewDataCheckinData> newData =
                new List<GitPullerNewDataCheckinData>();

            if (chgTree == null)
                return newData;

            Queue<TreeChangedNode> pendingToProcess =
                new Queue<TreeChangedNode>();

            pendingToProcess.Enqueue(chgTree);

            while (pendingToProcess.Count > 0)
            {
                TreeChangedNode node = pendingToProcess.Dequeue();

                GitPullerNewDataCheckinData checkinData =
                    node.CheckinData as GitPullerNewDataCheckinData;

                if (checkinData != null)
                    newData.Add(checkinData);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    pendingToProcess.Enqueue(child);
            }

            return newData;
        }

        static void UploadNewData(RepositoryInfo repInfo,
            HashAlgorithmType hashAlgorithmType,
            IList<GitPullerNewDataCheckinData> newData,
            IPlasticOperations plasticOperations)
        {
            // Returning early avoids asking for zero ids and starting upload threads with nothing
            // to do.
            if (newData.Count == 0)
                return;

            IList<long> newIds = plasticOperations.GetNewRepositoryIds(
                newData.Count);

            // Each item gets the id at the same index before any upload starts.
            for (int i = 0; i < newData.Count; i++)
                newData[i].NewId = newIds[i];

            FileUploader.UploadData(repInfo, hashAlgorithmType, newData);
        }
    }
}
