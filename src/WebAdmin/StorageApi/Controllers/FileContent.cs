/*
 * Builds the responses for the storage API's file endpoints: upload slots, and download links
 * either to changeset files or to completed pending uploads. Each link comes from an ITokenBuilder
 * token for the organization, user, repository GUID and a content GUID, turned into a URL by the
 * caller's IGetContentUrl, with a reported expiration of UtcNow plus the token lifetime. Upload
 * requests that reference an existing changeset file get no upload link: TryHandleFileReference
 * resolves the file and SaveFileReferencePendingToCheckin records a pending entry that points at
 * that revision. Repository lookups go through the item handler service inside
 * AuthenticatedCall.RunForOrganization.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using WebAdmin.StorageApi.Controllers.Models;
using WebAdmin.StorageApi.Controllers.Models.Response;
using WebAdmin.StorageApi.Controllers.Models.Requests;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage;
using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;


namespace WebAdmin.StorageApi.Controllers
{
    public static class FileContent
    {
        /// <summary>
        /// Turns a content id and a signed token into the URL returned to the client; the
        /// implementation is passed in by the caller.
        /// </summary>
        public interface IGetContentUrl
        {
            string Get(Guid contentId, string token);
        }

        public static IActionResult CalculateUploadFilesResponse(
            string organization,
            RepositoryInfo repInfo,
            SEID user,
            UploadFilesRequest request,
            IGetContentUrl getContentUrl,
            TimeSpan tokenExpiration,
            ITokenBuilder builder,
            PlasticMethodCall methodCall
            )
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            UploadFilesResponse response = new UploadFilesResponse();
            // Response keys match the request's keys, so the client can pair each of its files
            // with the data id created for it.
            response.PendingUploads = new Dictionary<string, UploadFilesResponse.Entry>(request.Files.Count);
            foreach (var pair in request.Files)
            {
                // A fresh id per file becomes the data id of the pending entry, for references and
                // uploads alike.
                Guid uploadId = Guid.NewGuid();
                if (pair.Value?.FileReference != null)
                {
                    // Reference resolution and its database writes run inside the authenticated
                    // call; the tuple carries either success or the error text.
                    var (success, message) = AuthenticatedCall.RunForOrganization(
                        organization,
                        user,
                        methodCall,
                        () => TryHandleFileReference(
                            orgId,
                            repInfo.Id,
                            uploadId,
                            pair.Value.FileReference,
                            trId,
                            user,
                            clientMachine
                        )
                    );

                    // Processing stops at the first failed reference and the whole request gets a
                    // bad request; references handled before it have already been saved.
                    if (!success)
                        return BuildProblemResult.FromBadRequestMessage(message);

                    response.PendingUploads.Add(pair.Key, new UploadFilesResponse.Entry
                    {
                        DataId = uploadId
                    });
                }
                else
                {
                    // The upload token is tied to the new upload id rather than to any revision,
                    // so the upload URL addresses that pending entry.
                    string token = builder.BuildUploadToken(
                            organization,
                            user.Data,
                            repInfo.GUID.ToString(),
                            uploadId.ToString(),
                            SecretToken.Get(),
                            tokenExpiration);

                    DateTime expiration = DateTime.UtcNow.Add(tokenExpiration);

                    response.PendingUploads.Add(pair.Key, new UploadFilesResponse.Entry
                    {
                        DataId = uploadId,
                        UploadUrl = getContentUrl.Get(uploadId, token),
                        Expiration = expiration
                    });
                }
            }

            return new OkObjectResult(response);
        }

        public static IActionResult CalculateDownloadFileResponseFromChangesetAndPath(
            string organization,
            RepositoryInfo repInfo,
            long csetId,
            string cmPath,
            SEID user,
            IGetContentUrl getContentUrl,
            TimeSpan tokenExpiration,
            ITokenBuilder builder,
            PlasticMethodCall methodCall
            )
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            // Normalizes to an absolute repository path, e.g. data/a.bin becomes /data/a.bin.
            if (cmPath[0] != '/')
                cmPath = "/" + cmPath;

            TreeNode pathNode = AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => GetItemHandler().GetChangesetTree(
                    orgId, repInfo.Id, csetId, cmPath, TreeOptions.None, trId, user, clientMachine)
            );

            // No node means the path does not exist in that changeset, so the answer is not found.
            if (pathNode == null)
                return BuildProblemResult.FromNotFoundMessage($"The path {cmPath} was not found");

            // A node with no revision info, or a directory revision, cannot be downloaded, so the
            // client gets a bad request instead.
            if (pathNode.RevInfo == null || pathNode.RevInfo.Type == EnumRevisionType.enDirectory)
                return BuildProblemResult.FromBadRequestMessage($"The path {cmPath} is not a file");

            DateTime expiration = DateTime.UtcNow.Add(tokenExpiration);

            // The download token and URL both use the revision GUID of the file found at the path.
            string token = builder.BuildDownloadToken(
                    organization,
                    user.Data,
                    repInfo.GUID.ToString(),
                    pathNode.RevInfo.GUID.ToString(),
                    SecretToken.Get(),
                    tokenExpiration);

            DownloadFileResponse response = new DownloadFileResponse
            {
                Expiration = expiration,
                DownloadUrl = getContentUrl.Get(pathNode.RevInfo.GUID, token),
            };

            return new OkObjectResult(response);
        }

        public static IActionResult CalculateDownloadFileResponseFromUploadId(
            string organization,
            RepositoryInfo repInfo,
            Guid contentId,
            SEID user,
            IGetContentUrl getContentUrl,
            TimeSpan tokenExpiration,
            ITokenBuilder builder,
            PlasticMethodCall methodCall
            )
        {
            // Only a pending upload whose entry reports IsComplete gets a link; the URL is keyed
            // by the upload's own content id.
            if (!DownloadPendingToCheckinFile.ExistAndIsComplete(organization, repInfo.Id, contentId, user, methodCall))
                return BuildProblemResult.FromNotFoundMessage($"Content {contentId} is not available");

            DateTime expiration = DateTime.UtcNow.Add(tokenExpiration);

            string token = builder.BuildDownloadToken(
                    organization,
                    user.Data,
                    repInfo.GUID.ToString(),
                    contentId.ToString(),
                    SecretToken.Get(),
                    tokenExpiration);

            DownloadFileResponse response = new DownloadFileResponse
            {
                Expiration = expiration,
                DownloadUrl = getContentUrl.Get(contentId, token),
            };

            return new OkObjectResult(response);
        }

        /// <summary>
        /// Records a pending-to-checkin entry whose content is an existing revision instead of
        /// uploaded bytes. It reserves one new repository object id, converted to int
        /// (Convert.ToInt32 throws OverflowException beyond int range), saves the upload row under
        /// dataId, links the new id to the referenced revision through SaveBlobReferences, then
        /// copies the referenced size and hash onto the row.
        /// </summary>
        public static void SaveFileReferencePendingToCheckin(
            uint orgId,
            RepId repId,
            Guid dataId,
            RevisionInfo referencedRevInfo
            )
        {
            // Save the information in the file to upload table
            int newFileRevId = Convert.ToInt32(
                DataQueryFactory.Get().GetNextRepositoryObjectIds(orgId, repId, 1)[0]);

            // Taken once, so the saved upload row and its later size and hash update carry the
            // same lastPingId value.
            long lastPingId = SystemDateTime.GetFullTimestamp();

            DataStoreFactory.Get().SaveFileToUploadInfo(
                orgId,
                repId,
                newFileRevId,
                dataId,
                0,
                lastPingId);

            DataStoreFactory.Get().SaveBlobReferences(
                orgId,
                repId,
                new List<int> { newFileRevId },
                new List<int> { (int)referencedRevInfo.Id });

            // Update FileToUpload size and hash
            DataStoreFactory.Get().UpdateFileToUploadTotalSizeAndHash(
                orgId,
                repId,
                dataId,
                referencedRevInfo.Size,
                referencedRevInfo.Hash,
                lastPingId);
        }

        /// <summary>
        /// Resolves a reference given as changeset GUID plus file path. It returns false with a
        /// message for a missing changeset, a missing path or a non-file, and saves the pending
        /// entry only on success.
        /// </summary>
        static (bool, string) TryHandleFileReference(
            uint orgId,
            RepId repId,
            Guid dataId,
            UploadFilesRequest.Entry.Reference reference,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            IServerItemHandler itemHandler = GetItemHandler();
            var cSetInfo = itemHandler.GetChangesetInfo(
                orgId, repId, reference.ChangesetGuid, trId, user, clientMachine);

            if (cSetInfo == null)
                return (false, $"The changeset {reference.ChangesetGuid} was not found");

            // Same leading-slash normalization as for downloads, e.g. a/b.txt becomes /a/b.txt.
            string cmPath = reference.FilePath.StartsWith("/") ? reference.FilePath : '/' + reference.FilePath;

            // The tree lookup takes the numeric changeset id from the changeset info, not the GUID
            // from the request.
            var pathNode = itemHandler.GetChangesetTree(
                orgId, repId, cSetInfo.ChangesetId, cmPath, TreeOptions.None, trId, user, clientMachine);

            if (pathNode == null)
                return (false, $"The path {cmPath} was not found");

            if (pathNode.RevInfo == null || pathNode.RevInfo.Type == EnumRevisionType.enDirectory)
                return (false, $"The path {cmPath} is not a file");

            SaveFileReferencePendingToCheckin(orgId, repId, dataId, pathNode.RevInfo);

            return (true, null);
        }

        /// <summary>
        /// Looks up the service registered as ItemHandler on every call.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>(
                "ItemHandler");
        }
    }
}
