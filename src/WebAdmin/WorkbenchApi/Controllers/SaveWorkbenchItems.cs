/*
 * Turns a set of uploaded file paths and directory paths into one check-in on a workbench
 * repository. Save resolves the organization, runs DoSave under the caller's authentication, then
 * looks up the created changeset and maps each requested path to its new revision. DoSave builds a
 * changed tree from the given changeset, adds or flags each path, cuts the untouched nodes, checks
 * in, and then clears the upload records of the file data ids. The data ids and paths are passed
 * as parallel lists, so their order must follow the request's file order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;


namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Saves uploaded files and new dirs of a workbench as one changeset on the given branch and
    /// changeset. Like the other workbench writes, it takes no workspace lock and ignores
    /// connections. Returns null when nothing changed, so no changeset is created.
    /// </summary>
    internal static class SaveWorkbenchItems
    {
        internal static SaveWorkbenchItemsResponse Save(
            string organization,
            RepId workbenchRepId,
            long branchId,
            long changesetId,
            List<SaveWorkbenchItemsRequest.File> files,
            List<string> dirs,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            CheckInResult ciResult = AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DoSave(
                    orgId, workbenchRepId, branchId, changesetId,
                    files, dirs, bIgnoreCase, user, CmEnvironment.MachineName));

            if (ciResult == null)
                return null;

            // Only the created changeset's GUID is needed from this lookup.
            ChangesetInfo createdChangeset = ObjectFinder.FindChangeset(
                organization, workbenchRepId, ciResult.CreatedChangesetId, user, methodCall);

            // The same case rule as DoSave is used, so paths resolve in the result tree the way
            // they did when it was built.
            return BuildResponse(
                createdChangeset.GUID,
                files,
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal,
                ciResult.Tree);
        }

        static CheckInResult DoSave(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            List<SaveWorkbenchItemsRequest.File> files,
            List<string> dirs,
            bool bIgnoreCase,
            SEID user,
            string clientMachine)
        {
            ChangedNode chgTree = ChangedTreeOperations.BuildChangedNode(
                GetWorkingTree.FromChangesetId(orgId, repId, csetId, user));

            foreach (SaveWorkbenchItemsRequest.File file in files)
            {
                ChangedNode node = BuildChangedNode.FromPathAndCreateFileIfMissing(
                    file.Path, chgTree, bIgnoreCase);

                // A file path that names an existing directory is refused, e.g. "src" when "src"
                // is a dir.
                if (node.IsDirectory())
                    throw new CmException("DIRECTORY_ALREADY_EXISTS", file.Path);

                node.CheckedOut = true;
            }

            foreach (string dir in dirs)
            {
                ChangedNode node = BuildChangedNode.FromPathAndCreateDirIfMissing(
                    dir, chgTree, bIgnoreCase);

                // Files are handled first, so a path sent both as a file and as a dir fails here
                // with FILE_ALREADY_EXISTS.
                if (!node.IsDirectory())
                    throw new CmException("FILE_ALREADY_EXISTS", dir);
            }

            ChangedTreeOperations.CutNodesFromTree(chgTree);

            // Only dirs that already existed were requested.
            if (!chgTree.HasChildren)
                return null;

            // Called before the data fill and the check-in; a throw here stops the save before any
            // upload record is touched.
            Checkin.Try(orgId, repId, brId, csetId, chgTree, user);

            // Kept in file order: index i of dataIds and index i of the path list passed below
            // refer to the same file.
            List<Guid> dataIds = files.Select(f => f.DataId).ToList();

            FillCheckinData.Fill(
                orgId,
                repId,
                dataIds,
                files.Select(f => f.Path).ToList(),
                BuildHashAlgorithmFilter.Build(orgId, repId, user),
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal,
                chgTree,
                user);

            // One transaction id links the check-in to the upload check that follows.
            Guid checkinTransactionId = Guid.NewGuid();

            CheckInResult ciResult = Checkin.Perform(
                orgId, repId, brId, csetId, chgTree, false, checkinTransactionId, user);

            UploadFile.EnsureFileToUploadExistsAfterCheckin(
                orgId,
                repId,
                dataIds,
                ciResult.CreatedChangesetId,
                checkinTransactionId,
                user,
                clientMachine);

            // Reached only when the check-in and the upload check both succeed; an earlier throw
            // leaves the upload records in place.
            DataStoreFactory.Get().DeleteFilesToUploadInfo(orgId, repId, dataIds);

            return ciResult;
        }

        /// <summary>
        /// One entry per requested file, in request order, read from the tree the check-in made.
        /// </summary>
        static SaveWorkbenchItemsResponse BuildResponse(
            Guid createdChangesetGuid,
            List<SaveWorkbenchItemsRequest.File> files,
            StringComparison nameComparison,
            TreeNode resultTree)
        {
            SaveWorkbenchItemsResponse response = new SaveWorkbenchItemsResponse
            {
                CreatedChangesetGuid = createdChangesetGuid,
                Files = new List<SaveWorkbenchItemsResponse.File>(files.Count)
            };

            foreach (SaveWorkbenchItemsRequest.File file in files)
            {
                // The lookup uses the tree returned by the check-in, not the tree built before it,
                // so the revision GUIDs are the new ones.
                RevisionInfo revInfo = FindNode.FindNodeForPath(
                    file.Path.AsSpan(), resultTree, nameComparison).RevInfo;

                response.Files.Add(new SaveWorkbenchItemsResponse.File
                {
                    Path = file.Path,
                    NewRevisionGuid = revInfo.GUID
                });
            }

            return response;
        }
    }
}
