/*
 * Saves a batch of uploaded files as a new changeset on a branch of a cloud workspace repository,
 * and returns each file's new revision GUID and size. Save resolves the organization and runs
 * DoSave inside an organization-scoped authenticated call. DoSave locks the workspace under a
 * fresh transaction id and builds a changed tree from the working tree of the given changeset.
 * When the workspace has exactly one UVCS connection, it first checks out the already existing
 * files there. It then tries, fills and performs the check-in, confirms the uploads and drops
 * their pending records, releasing the lock in a finally block. BuildResponse reads the resulting
 * tree after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils;

using PlasticPipe.Server;

using Codice.CM.Data;

using Codice.CM.Server;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.Controllers;

using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

using Checkin = WebAdmin.StorageApi.Controllers.Checkin;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class SaveFile
    {
        /// <summary>
        /// The organization id lookup sits inside the lambda, so it runs only when
        /// RunForOrganization invokes the delegate. The server's own machine name is passed on as
        /// the client machine.
        /// </summary>
        public static IActionResult Save(
            string organization,
            RepId repId,
            long brId,
            long csetId,
            List<SaveItemRequest.File> files,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DoSave(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    brId,
                    csetId,
                    files,
                    bIgnoreCase,
                    user,
                    CmEnvironment.MachineName));
        }

        static IActionResult DoSave(
            uint orgId,
            RepId repId,
            long brId,
            long csetId,
            List<SaveItemRequest.File> files,
            bool bIgnoreCase,
            SEID user,
            string clientMachine)
        {
            // Paths are normalized in place first. The changed tree, the UVCS checkout paths,
            // FillCheckinData and BuildResponse then all see the same leading-slash form, and the
            // response echoes the normalized path.
            NormalizePaths(files);

            // This comparison drives data filling and the response lookup, while bIgnoreCase
            // itself is passed to the tree-building and UVCS steps.
            StringComparison nameComparison =
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            CheckInResult ciResult;

            // One id ties together the workspace lock, the UVCS metadata update done by the
            // checkout, the check-in and the upload check. The finally block releases the locks by
            // this same id.
            Guid checkinTransactionId = Guid.NewGuid();

            LockCloudWorkspace.Lock(orgId, repId, checkinTransactionId);

            try
            {
                List<WorkspaceUvcsConnectionMetadata> uvcsConnections = GetWorkspaceUvcsConnectionMetadatas.Get(
                orgId, repId, user);

                // Every early return inside the try still passes through the finally, so the
                // workspace lock is released on rejected requests too.
                if (!CheckUvcsConnection.TryEnsureValidConnectionIfExists(
                    uvcsConnections, out ObjectResult erroResult))
                    return erroResult;

                GenerateChangedTreeAndGetChangedPathsForFiles(
                    GetWorkingTree.FromChangesetId(orgId, repId, csetId, user),
                    files, bIgnoreCase, out ChangedNode chgTree, out List<string> changedPaths);

                // UVCS checkout is attempted only with exactly one connection and at least one
                // path of an existing item. Newly added files never appear in changedPaths, so a
                // save of only new files skips this block entirely.
                if (uvcsConnections.Count == 1 && changedPaths.Count > 0)
                {
                    WorkspaceUvcsConnectionMetadata uvcsConnection = uvcsConnections[0];

                    if (!CheckUvcsConnection.TryEnsureValidTargetForWriteOperation(
                        uvcsConnection,
                        "Save",
                        out erroResult))
                        return erroResult;

                    // Clean receives the changedPaths list itself, and the count is tested again
                    // afterwards, so checkout is skipped when no path is left.
                    CleanNoControlledPaths.Clean(
                        uvcsConnection.Path,
                        uvcsConnection.Metadata.WorkspaceTree,
                        changedPaths,
                        bIgnoreCase);

                    if (changedPaths.Count > 0)
                    {
                        UvcsCheckout.CheckoutItemsForUvcsConnection(
                            orgId,
                            repId,
                            uvcsConnection,
                            changedPaths,
                            bIgnoreCase,
                            user,
                            checkinTransactionId);
                    }
                }

                // Try runs on the tree before any data is filled in, so an exception here aborts
                // the save before data is attached or a changeset is created.
                Checkin.Try(orgId, repId, brId, csetId, chgTree, user);

                // Both lists are projected from files in the same order, so index i of dataIds and
                // index i of itemPaths describe the same file.
                List<Guid> dataIds = files.Select(f => f.DataId).ToList();
                List<string> itemPaths = files.Select(f => f.Path).ToList();

                FillCheckinData.Fill(
                    orgId,
                    repId,
                    dataIds,
                    itemPaths,
                    BuildHashAlgorithmFilter.Build(orgId, repId, user),
                    nameComparison,
                    chgTree,
                    user);

                // ciResult is assigned only here. Any exception before this line propagates out of
                // the method, so the return after the finally block never reads an unassigned
                // result.
                ciResult = Checkin.Perform(orgId, repId, brId, csetId, chgTree, true, checkinTransactionId, user);

                UploadFile.EnsureFileToUploadExistsAfterCheckin(
                    orgId,
                    repId,
                    dataIds,
                    ciResult.CreatedChangesetId,
                    checkinTransactionId,
                    user,
                    clientMachine);

                // Upload records for these data ids are deleted only after the post-check-in
                // existence check has run for them.
                DataStoreFactory.Get().DeleteFilesToUploadInfo(orgId, repId, dataIds);
            }
            finally
            {
                LockCloudWorkspace.ReleaseLocks(checkinTransactionId);
            }

            return new OkObjectResult(BuildResponse(files, nameComparison, ciResult.Tree));
        }

        /// <summary>
        /// Prefixes a slash where one is missing, e.g. "docs/a.txt" becomes "/docs/a.txt" while
        /// "/docs/a.txt" is left as is. The request objects are modified directly.
        /// </summary>
        static void NormalizePaths(List<SaveItemRequest.File> files)
        {
            foreach (var file in files)
            {
                if (!file.Path.StartsWith("/"))
                    file.Path = "/" + file.Path;
            }
        }

        /// <summary>
        /// Turns the working tree into a changed tree and finds or creates one node per requested
        /// path, marking each node checked out. Paths whose node was not newly added are collected
        /// as the existing items that need a UVCS checkout. For example, files "/a" (already in the
        /// tree) and "/b" (new) yield changedPaths ["/a"], with both nodes checked out.
        /// </summary>
        static void GenerateChangedTreeAndGetChangedPathsForFiles(
            TreeNode workingTree,
            List<SaveItemRequest.File> files,
            bool bIgnoreCase,
            out ChangedNode chgTree,
            out List<string> changedPaths)
        {
            chgTree = ChangedTreeOperations.BuildChangedNode(workingTree);
            changedPaths = new List<string>();

            foreach (var file in files)
            {
                var chgNode = BuildChangedNode.FromPathAndCreateFileIfMissing(
                    file.Path,
                    chgTree,
                    bIgnoreCase
                );
                if (!chgNode.Added)
                {
                    changedPaths.Add(file.Path);
                }

                if (!chgNode.CheckedOut)
                {
                    chgNode.CheckedOut = true;
                }
            }

            // Runs once, after every requested node has been created and marked.
            ChangedTreeOperations.CutNodesFromTree(chgTree);
        }

        /// <summary>
        /// Builds one response entry per requested file, in request order. Each path is looked up
        /// in the check-in's result tree with the same name comparison used for filling the data,
        /// and the entry reports that node's revision GUID and size.
        /// </summary>
        static SaveItemResponse BuildResponse(
            List<SaveItemRequest.File> files,
            StringComparison nameComparison,
            TreeNode resultTree)
        {
            var response = new SaveItemResponse
            {
                Files = new List<SaveItemResponse.File>(files.Count)
            };

            foreach (var file in files)
            {
                var revInfo = FindNode.FindNodeForPath(
                    file.Path.AsSpan(),
                    resultTree,
                    nameComparison).RevInfo;

                response.Files.Add(new SaveItemResponse.File
                {
                    Path = file.Path,
                    NewRevisionGuid = revInfo.GUID,
                    NewSize = revInfo.Size
                });
            }

            return response;
        }
    }
}
