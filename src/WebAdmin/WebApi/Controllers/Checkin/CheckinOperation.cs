/*
 * Creates a changeset on a branch from a list of requested changes. It loads the tree of the base
 * changeset and marks each add, edit, delete and move on a changed-node tree. It then attaches
 * uploaded content to the file entries and checks the tree in. Checkin resolves the organisation,
 * runs DoCheckin under the caller's credentials, and then reads the new changeset back to fill the
 * response. DoCheckin applies every change before filling content, and trims and tests the tree
 * before the checkin calls. Once the changeset exists, it settles and clears the upload records it
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Merge;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;
using WebAdmin.WorkspaceApi.Controllers;

using StorageCheckin = WebAdmin.StorageApi.Controllers.Checkin;

namespace WebAdmin.WebApi.Controllers.Checkin
{
    /// <summary>
    /// Applies the requested changes over the tree of the given changeset and checks the result in
    /// on the branch. Added and changed files take their content from a finished upload, or are
    /// empty when no upload is given; added directories are created with their missing parents.
    /// </summary>
    public class CheckinOperation : ICheckinOperation
    {
        CheckinResponseModel ICheckinOperation.Checkin(
            string organization,
            string repoName,
            RepId repId,
            string branchName,
            long branchId,
            CheckinRequestModel request,
            HashAlgorithmFilter hashAlgorithmFilter,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // orgId is resolved outside the authenticated call and captured by the DoCheckin
            // closure.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            CheckInResult result = AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => DoCheckin(
                    orgId, repId, branchId, request, hashAlgorithmFilter,
                    user, CmEnvironment.MachineName));

            // The changeset is read again only for its GUID and timestamp; its id already comes
            // from the checkin result.
            ChangesetInfo changeset = ObjectFinder.FindChangeset(
                organization, repId, result.CreatedChangesetId, user, methodCall);

            return new CheckinResponseModel
            {
                ChangesetId = result.CreatedChangesetId,
                BranchName = branchName,
                Guid = changeset.GUID,
                Timestamp = changeset.UtcTimeStamp,
                Repository = repoName
            };
        }

        static CheckInResult DoCheckin(
            uint orgId,
            RepId repId,
            long branchId,
            CheckinRequestModel request,
            HashAlgorithmFilter hashAlgorithmFilter,
            SEID user,
            string clientMachine)
        {
            // Reading Value throws InvalidOperationException when the request carries no changeset
            // id, before any tree is loaded.
            long baseChangesetId = request.ChangesetId.Value;

            TreeNode workingTree = GetWorkingTree.FromChangesetId(
                orgId, repId, baseChangesetId, user);

            ChangedNode changedTree = ChangedTreeOperations.BuildChangedNode(workingTree);

            // dataIds and dataPaths are parallel lists: index i holds the content id for the file
            // at path i. Only added files and changed files reach the Add calls. Example: adding
            // "a.txt" with content G1, adding dir "src" and changing "b.c" with no upload gives
            // ids [G1, Guid.Empty] and paths ["/a.txt", "/b.c"].
            List<Guid> dataIds = new List<Guid>();
            List<string> dataPaths = new List<string>();

            foreach (CheckinRequestModel.ChangeInfo change in request.Changes)
            {
                string path = NormalizePath(change.Path);

                switch (change.ChangeType)
                {
                    case CheckinRequestChangeType.Added:
                        if (change.ItemType == CheckinRequestItemType.Dir)
                        {
                            // Missing parent directories are created as well, and a directory
                            // records no content entry.
                            BuildChangedNode.FromPathAndCreateDirIfMissing(
                                path, changedTree, false);
                            continue;
                        }

                        ChangedNode added = BuildChangedNode.FromPathAndCreateFileIfMissing(
                            path, changedTree, false);
                        // The node type comes from the request's item type and is set before its
                        // content is filled.
                        added.CheckinData.Type = GetFileType(change.ItemType);
                        break;

                    case CheckinRequestChangeType.Changed:
                        // The node is only marked checked out here; FillCheckinData.Fill attaches
                        // its new content later.
                        BuildChangedNode.FromExistingPath(path, changedTree, false)
                            .CheckedOut = true;
                        break;

                    case CheckinRequestChangeType.Deleted:
                        BuildChangedNode.FromExistingPath(path, changedTree, false)
                            .Status = TreeNodeStatus.Deleted;
                        continue;

                    case CheckinRequestChangeType.Moved:
                        // The source node is resolved first so that it exists in the changed tree
                        // before MoveNode runs. DstPath is normalized the same way as Path.
                        BuildChangedNode.FromExistingPath(path, changedTree, false);
                        ChangedTreeOperations.MoveNode(
                            path, NormalizePath(change.DstPath), changedTree, false);
                        continue;
                }

                dataIds.Add(change.Content);
                dataPaths.Add(path);
            }

            FillCheckinData.Fill(
                orgId,
                repId,
                dataIds,
                dataPaths,
                hashAlgorithmFilter,
                StringComparison.Ordinal,
                changedTree,
                user);

            // Cutting runs after the content is filled, so the emptiness check sees the final
            // tree. If no children remain, the request fails with ArgumentException before any
            // checkin call.
            ChangedTreeOperations.CutNodesFromTree(changedTree);

            if (!changedTree.HasChildren)
                throw new ArgumentException("The checkin request doesn't change anything.");

            // TryCheckIn runs on the same tree and base changeset before PerformCheckin, so if it
            // throws, no changeset is created.
            GetItemHandler().TryCheckIn(
                orgId,
                repId,
                branchId,
                changedTree,
                new TryCheckinSource
                {
                    loadedChangesetId = baseChangesetId,
                    comment = request.Comment
                },
                TryCheckinOptions.None,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            CheckInResult result = StorageCheckin.PerformCheckin(
                orgId,
                repId,
                branchId,
                baseChangesetId,
                Guid.Empty,
                request.Comment,
                changedTree,
                false,
                user,
                user,
                clientMachine);

            // Guid.Empty marks a file with no upload. Only real upload ids are checked against the
            // new changeset and then removed from the pending-upload records, in that order.
            List<Guid> uploadedDataIds = dataIds.Where(id => id != Guid.Empty).ToList();

            UploadFile.EnsureFileToUploadExistsAfterCheckin(
                orgId,
                repId,
                uploadedDataIds,
                result.CreatedChangesetId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            DataStoreFactory.Get().DeleteFilesToUploadInfo(orgId, repId, uploadedDataIds);

            return result;
        }

        /// <summary>
        /// Any item type other than Text or Symlink, including null, becomes a binary file.
        /// </summary>
        static EnumRevisionType GetFileType(string itemType)
        {
            switch (itemType)
            {
                case CheckinRequestItemType.Text:
                    return EnumRevisionType.enTextFile;
                case CheckinRequestItemType.Symlink:
                    return EnumRevisionType.enSymLink;
                default:
                    return EnumRevisionType.enBinaryFile;
            }
        }

        /// <summary>
        /// Paths are rooted at the repository root: "src/a.c" becomes "/src/a.c".
        /// </summary>
        static string NormalizePath(string path)
        {
            return path.StartsWith("/") ? path : "/" + path;
        }

        static IServerItemHandler GetItemHandler()
        {
            // The handler is looked up by name on every call.
            return ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
        }
    }
}
