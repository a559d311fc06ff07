/*
 * Stores a list of external item entries as the file "/references.json" at the repository root and
 * commits it as a new changeset on a branch. RunCheckin runs DoCheckin under the organization's
 * authenticated call. DoCheckin resolves the base changeset with Checkin's helpers, loads its tree
 * and passes it to TryCheckinExternalItemEntriesFile. That method marks the file as changed,
 * validates the checkin, serializes and uploads the entries, and commits through
 * Checkin.PerformCheckin with the merge-needed check skipped. When the uploaded content hashes the
 * same as the file already in the base tree, the upload is deleted, nothing is committed and the
 * base changeset's guid is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Data;
using Codice.CM.Server.Checkin;
using Codice.CM.Common.Merge;
using Codice.CM.Server.Merge;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.Controllers;
using WebAdmin.StorageApi.Controllers.Models;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers;

namespace WebAdmin.StorageApi.Controllers
{
    public static class CheckinExternalItemEntries
    {
        public static Guid RunCheckin(
            string organization,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            Guid baseCsetGuid,
            List<ExternalItemEntry> entries,
            Guid resultCsetGuid,
            string comment,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // First write-abort check. DoCheckin repeats it after loading the base tree.
            AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                delegate
                {
                    return DoCheckin(
                        organization,
                        repInfo,
                        brInfo,
                        baseCsetGuid,
                        entries,
                        resultCsetGuid,
                        comment,
                        user,
                        methodCall);
                },
                false);
        }

        /// <summary>
        /// Returns false with createdChangesetId -1 when the new content matches the existing
        /// file's hash. Otherwise it returns true with the new changeset number. The uploaded data
        /// is removed both when nothing changed and when the commit throws.
        /// </summary>
        public static bool TryCheckinExternalItemEntriesFile(
            uint orgId,
            RepId repId,
            long brId,
            long baseCsetId,
            TreeNode tree,
            List<ExternalItemEntry> entries,
            Guid resultCsetGuid,
            string comment,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine,
            out long createdChangesetId)
        {
            ChangedNode changedTree = GenerateChangedTree(tree);

            // Validation runs before anything is uploaded, with the merge-needed check skipped, as
            // in the commit that follows.
            GetSecuredItemHandler().TryCheckIn(
                orgId,
                repId,
                brId,
                changedTree,
                BuildTryCheckinSource(baseCsetId, comment),
                TryCheckinOptions.SkipCheckMergeNeeded,
                trId,
                user,
                clientMachine);

            // This is the node GenerateChangedTree marked, and UploadExternalEntries fills its
            // checkin data.
            var externalItemEntriesFile = (ChangedNode)changedTree.GetChildByName("references.json");

            long uploadedRevId = UploadExternalEntries(orgId, repId, entries, externalItemEntriesFile, trId, user, clientMachine);

            // Only the root of the base tree is checked, matching the "/references.json" path. If
            // that file is missing or has no revision data, the commit always goes ahead.
            var externalItemEntriesFileWk = tree.GetChildByName("references.json");
            if(externalItemEntriesFileWk?.RevInfo != null)
            {
                // Equal hashes mean the content is unchanged. For an empty entry list the new hash
                // is the empty-content hash, so an existing empty file also counts as unchanged.
                if (externalItemEntriesFileWk.RevInfo.Hash.Equals(externalItemEntriesFile.CheckinData.Hash))
                {
                    DeleteUploadedData(orgId, repId, uploadedRevId);

                    createdChangesetId = -1;

                    return false;
                }
            }

            try
            {
                // Passes true for bSkipMergeNeeded, so CheckIn runs with SkipCheckMergeNeeded, as
                // TryCheckIn did.
                createdChangesetId = Checkin.PerformCheckin(
                    orgId,
                    repId,
                    brId,
                    baseCsetId,
                    resultCsetGuid,
                    comment,
                    changedTree,
                    true,
                    author,
                    user,
                    clientMachine).CreatedChangesetId;

                return true;
            }
            catch
            {
                DeleteUploadedData(orgId, repId, uploadedRevId);

                throw;
            }
        }

        /// <summary>
        /// The requesting user serves as both author and user. The result is the requested guid,
        /// the server-assigned guid read back by number when none was requested, or the base guid
        /// when nothing changed.
        /// </summary>
        static Guid DoCheckin(
            string organization,
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            Guid baseCsetGuid,
            List<ExternalItemEntry> entries,
            Guid resultCsetGuid,
            string comment,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;
            RepId repId = repInfo.Id;

            long brId = brInfo.Id;
            long baseCsetId = Checkin.GetBaseChangesetId(
                orgId,
                repId,
                brInfo,
                baseCsetGuid, 
                trId, 
                user, 
                clientMachine);

            TreeNode workingTree = GetWorkingTree.FromChangesetId(orgId, repId, baseCsetId, user);
            // Second write-abort check, after the tree load and before any upload or commit.
            AbortWriteOperationIfNeeded.Check(organization, repInfo, methodCall);

            if(!TryCheckinExternalItemEntriesFile(
                orgId,
                repId,
                brId,
                baseCsetId,
                workingTree,
                entries,
                resultCsetGuid,
                comment,
                user,
                trId,
                user,
                clientMachine,
                out long createdChangesetId))
            {
                return Checkin.GetBaseChangesetGuid(
                    orgId,
                    repId,
                    baseCsetId,
                    baseCsetGuid,
                    trId,
                    user,
                    clientMachine);
            }

            if (resultCsetGuid == Guid.Empty)
            {
                ChangesetInfo csData = DataQueryFactory.Get().FindChangesetByNumber(
                    orgId,
                    repId,
                    createdChangesetId,
                    trId);

                return csData.GUID;
            }

            return resultCsetGuid;
        }

        /// <summary>
        /// Marks "/references.json" as checked out, creating its node when the base tree lacks it.
        /// The path lookup is told not to ignore case.
        /// </summary>
        static ChangedNode GenerateChangedTree(TreeNode workingTree)
        {
            var changedTree = ChangedTreeOperations.BuildChangedNode(workingTree);

            ChangedNode externalItemEntriesFile = BuildChangedNode.FromPathAndCreateFileIfMissing(
                "/references.json",
                changedTree,
                false);

            externalItemEntriesFile.CheckedOut = true;

            ChangedTreeOperations.CutNodesFromTree(changedTree);

            return changedTree;
        }

        /// <summary>
        /// Returns the new revision id, or -1 when no data was stored. DeleteUploadedData treats -1
        /// as nothing to remove.
        /// </summary>
        static long UploadExternalEntries(
            uint orgId,
            RepId repId,
            List<ExternalItemEntry> entries,
            ChangedNode changedNode,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            HashAlgorithmType hashingAlgorithm = GetRepositoryHashingAlgorithm.Get(orgId, repId);

            // A null or empty list becomes an empty file: size 0 and the algorithm's empty-content
            // hash. No revision id is reserved and NewId is not set.
            if (entries == null || entries.Count == 0)
            {
                changedNode.CheckinData.Size = 0;
                changedNode.CheckinData.Hash = new HashInfo(hashingAlgorithm, CryptoServices.GetHashForEmptyContent(hashingAlgorithm));

                return -1;
            }

            // Reserves one fresh repository object id to serve as the revision id of the uploaded
            // data.
            List<long> ids = DataQueryFactory.Get().GetNextRepositoryObjectIds(orgId, repId, 1);
            long revId = ids[0];

            string fileName = TempPath.GetTempFilePath();

            // DeleteOnClose removes the temporary file when the using block disposes the stream,
            // including when storing throws.
            var fileModeOpts = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.ReadWrite,
                Options = FileOptions.DeleteOnClose,
            };

            using (FileStream outStream = new FileStream(fileName, fileModeOpts))
            {
                ExternalItemEntriesStorage.Serialize(entries, outStream);

                // After serializing, the position equals the byte length; for example, 1200
                // written bytes give buffCount 1200. The stream is then rewound so the upload
                // reads from the start.
                long buffCount = outStream.Position;

                outStream.Seek(0, SeekOrigin.Begin);

                ulong segments = UploadFile.GetSegmentsCount(buffCount);

                HashInfo hashInfo = UploadFile.StoreFromDataStream(
                    orgId,
                    repId,
                    revId,
                    buffCount,
                    segments,
                    outStream,
                    hashingAlgorithm,
                    false,
                    trId,
                    user,
                    clientMachine);

                // These values link the changed node to the stored revision. Hash is also what the
                // caller compares with the existing file.
                changedNode.CheckinData.NewId = revId;
                changedNode.CheckinData.Size = buffCount;
                changedNode.CheckinData.Hash = hashInfo;

                return revId;
            }
        }

        static TryCheckinSource BuildTryCheckinSource(long csetId, string comment)
        {
            var checkinSource = new TryCheckinSource();

            checkinSource.loadedChangesetId = csetId;
            checkinSource.comment = comment;

            return checkinSource;
        }

        static void DeleteUploadedData(
            uint orgId,
            RepId repId,
            long uploadedRevId)
        {
            // -1 means nothing was uploaded, so there is nothing to remove.
            if (uploadedRevId == -1)
            {
                return;
            }

            DataStoreFactory.GetBlobStore().RemoveFilesData(
                orgId, 
                repId, 
                new List<long> { uploadedRevId }, 
                false);
        }

        static IServerItemHandler GetSecuredItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
        }
    }
}
