using System;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.Attributes;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Checkin functionality.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class CheckinController : ControllerBase
    {
        /// <summary>
        /// All collaborators come from dependency injection. The controller keeps no state between
        /// requests apart from these references.
        /// </summary>
        public CheckinController(
            IAuthenticateRequest authenticateRequest,
            IRepositoriesQuery repositoriesQuery,
            IBranchesQuery branchesQuery,
            IChangesetsQuery changesetsQuery,
            ICheckinOperation checkinOperation,
            IUploadCheckinData uploadCheckinData)
        {
            mAuthenticateRequest = authenticateRequest;
            mRepositoriesQuery = repositoriesQuery;
            mBranchesQuery = branchesQuery;
            mChangesetsQuery = changesetsQuery;
            mCheckinOperation = checkinOperation;
            mUploadCheckinData = uploadCheckinData;
        }

        /// <summary>
        /// Requests a file upload ID.
        /// </summary>
        /// <param name="orgName">The name of the existing organization
        /// you want to request a file upload ID from. </param>
        /// <param name="repoName">The name of the existing repository
        /// you want to request a file upload ID from. </param>
        /// <param name="request">Optional parameters.</param>
        /// <remarks>
        /// Over the Api requests are limited in size.
        /// Check the plastic documentation for details.
        ///
        /// To solve this limitation you need to send the request using chunks.
        /// You need to:
        /// <list type="number">
        /// <item>
        /// <description>Request a file upload ID with this API endpoint, and add the optional value for how many parts will be uploaded. By default it is 1.</description>
        /// </item>
        /// <item>
        /// <description>Split your checkin in two parts:</description>
        /// <list type="bullet">
        /// <item><description>Upload the "added" and "changed" files with the method <see cref="UploadChunk"/>.</description></item>
        /// <item><description>The rest of the info will be sent afterwards, using the <see cref="Checkin"/> API endpoint.</description></item>
        /// </list>
        /// </item>
        /// </list>
        /// </remarks>
        /// <response code="200">Returns the file upload Id. </response>
        /// <response code="400">The request was incorrect, probably because of a missing body or a parameter. </response>
        /// <response code="401">The user does not have enough permissions. </response>
        /// <response code="404">The organization or the repository was not found.</response>
        [ProducesResponseType(typeof(FileUploadResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        [HttpPost("organizations/{orgName}/repos/{repoName}/fileUpload")]
        public IActionResult UploadFile(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] FileUploadRequest request)
        {
            // The same call object is passed to every service used by this request.
            PlasticMethodCall call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID credentials = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, call);

            // A null SEID means authentication failed. It is checked before any repository lookup,
            // so unauthenticated callers learn nothing about which repositories exist.
            if (credentials == null)
                return Errors.BuildInvalidApiTokenError();

            RepId repId = mRepositoriesQuery.GetId(
                orgName, repoName, credentials, call);

            // GetId returns RepId.Invalid instead of throwing when the repository is not found or
            // not visible to these credentials.
            if (repId.Equals(RepId.Invalid))
                return Errors.BuildRepoNotFoundError(repoName);

            // The request body is optional. Without it, or without a SegmentCount, the upload is
            // registered as a single segment.
            int segmentCount = request?.SegmentCount ?? 1;

            // Zero or negative segment counts are rejected, since a chunk needs at least segment 0
            // to go into.
            if (segmentCount < 1)
                return Errors.BuildBadRequestError("Invalid segment count: {0}. It must be greater or equal to 1.", segmentCount);

            // The returned ID is the fileUploadId that UploadChunk takes in its route and Checkin
            // takes in its body.
            return Ok(new FileUploadResponse()
            {
                FileUploadId = mUploadCheckinData.RegisterFileToUpload(
                    orgName, repId, segmentCount, credentials, call)
            });
        }

        /// <summary>
        /// Performs the checkin.
        /// </summary>
        ///
        /// <param name="orgName">The name of the existing organization where the
        /// checkin will happen. </param>
        /// <param name="repoName">The name of the existing repository where the checkin
        /// will happen. </param>
        /// <param name="branchName">The name of an existing branch where the changeset will
        /// be checked in.</param>
        /// <param name="checkinRequestModel">The model with the data to checkin.</param>
        ///
        /// <response code="200">Returns the newly created changeset.</response>
        /// <response code="400">
        /// The request was incorrect, probably because of a missing body or a parameter.
        /// </response>
        /// <response code="404">
        /// The organization, the repository or the branch were not found.
        /// </response>
        ///
        /// <remarks>
        /// In order to perform a checkin, you'll need to also add files using the method <see cref="UploadChunk"/>
        ///
        /// Over the Api requests are limited in size.
        /// Check the plastic documentation for details over this limitation.
        /// To solve this limitation you need to send the request using chunks.
        /// You need to:
        ///  - First request a file upload ID with the API endpoint <see cref="UploadFile"/>
        ///  - Then send all the "added" and "changed" files with the method <see cref="UploadChunk"/>
        ///  - The rest of the info will be sent afterwards, using this API endpoint.
        ///
        /// <para>The data is defined by this structured model:</para>
        /// <code>
        /// {
        ///   "comment": "comment",
        ///   "changesetId": 1,
        ///   "changes": [
        ///     {
        ///       "changeType": "string",
        ///       "itemType": "dir",
        ///       "path": "/dir1",
        ///       "hash": {
        ///         "algorithm": 1,
        ///         "value": "hash"
        ///       },
        ///       "dstPath": "string",
        ///       "symlinkPath": "string",
        ///       "PartBitIndexInOperation": 1,
        ///       "content": "bbf6be6e-ca52-4205-8a3b-97bd48ed2b08"
        ///     }
        ///   ],
        ///   "fileUploadId": "bf6be6e-ca52-4205-8a3b-97bd48ed2b08"
        /// }
        /// </code>
        ///
        /// <para>- Comment: the user comment attached to the changeset.</para>
        /// <para>- Changeset Id: the changeset over which this changeset will be created.</para>
        /// <para>- Changes: a list of changes that compose the new changeset. A change has the following structure:</para>
        ///     <para>    - changeType: type of the change. Allowed values: added, changed, moved, deleted.</para>
        ///     <para>    - itemType: type of the item (for added items only). Allowed values: dir, text, bin, symlink.</para>
        ///     <para>    - path: path of the item. If the change is moved, this is the original path of the item.</para>
        ///     <para>    - hash: hash of the file (for added or changed items only) with the following properties:</para>
        ///         <para>        - algorithm: hash algorithm. Allowed values: 1 (SHA-1), 2 (SHA-256)</para>
        ///         <para>        - value: file byte content converted to a hexadecimal string.</para>
        ///     <para>    - dstPath: final path of the item (for move changes only).</para>
        ///     <para>    - symlinkPath: target of the added symlink (for added symlinks only).</para>
        ///     <para>    - PartBitIndexInOperation: index within the parts array representing unsigned binary data (long) indicating which parts are part of the {@link OperationPart} in {@link CheckinOperation}. During the chunk uploading process each part result would require different chunks.</para>
        ///     <para>    - content: identifier of the content in the server's temporal blob storage. Leave empty (but add the property) for directories, moved items, deleted items, changed items with extra metadata and symlinks.</para>
        /// <para>- fileUploadId: Content's identifier that will be retrieved by calling the method <see cref="UploadFile"/>.</para>
        /// </remarks>
        [ProducesResponseType(typeof(CheckinResponseModel), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        [HttpPost("organizations/{orgName}/repos/{repoName}/branch/{branchName}/checkin")]
        public IActionResult Checkin(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string branchName,
            [FromBody] CheckinRequestModel checkinRequestModel)
        {
            // Any exception thrown while validating or while running the checkin is turned into an
            // error response by Errors.BuildExceptionError.
            try
            {
                PlasticMethodCall call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID credentials = mAuthenticateRequest.Authenticate(
                    HttpContext, orgName, call);

                if (credentials == null)
                    return Errors.BuildInvalidApiTokenError();

                // Authentication runs before any body validation. An unauthenticated caller gets
                // the token error whatever the body holds.
                if (checkinRequestModel == null)
                    return Errors.BuildBadRequestError("Invalid request object.");

                if (checkinRequestModel.ChangesetId == null)
                    return Errors.BuildBadRequestError("You need to specify a changeset ID.");

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, credentials, call);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                long branchId = mBranchesQuery.GetBranchId(
                    orgName, repId, branchName, credentials, call);

                // GetBranchId signals a missing branch with -1 rather than an exception.
                if (branchId == -1)
                    return Errors.BuildBranchNotFoundError(branchName);

                // The cast is safe because a null ChangeId was already rejected above. The
                // changeset named here is the parent of the new one.
                if (!mChangesetsQuery.Exists(
                        orgName, repId, (long)checkinRequestModel.ChangesetId, credentials, call))
                    return Errors.BuildChangesetNotFoundError((long)checkinRequestModel.ChangesetId);

                // This runs after the repository, branch and changeset lookups, so a missing one
                // of those is reported before an empty change list.
                if (checkinRequestModel.Changes == null || checkinRequestModel.Changes.Count == 0)
                    return Errors.BuildBadRequestError("The checkin request didn't contain any changes.");

                // The organization ID, repository and credentials decide which hash algorithm each
                // path must use.
                uint orgId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), orgName);

                HashAlgorithmFilter algorithmFilter = Codice.CM.Server.Checkin.BuildHashAlgorithmFilter.Build(
                    orgId, repId, credentials);

                // The first invalid change rejects the whole request. Checkin is only called after
                // every change has passed, so nothing is recorded for a partly valid request.
                foreach (CheckinRequestModel.ChangeInfo change in checkinRequestModel.Changes)
                {
                    // IsAnyOf never matches a null target, so a null ChangeType is rejected here.
                    // This keeps the ChangeType.Equals calls below from seeing null.
                    if (!IsAnyOf(change.ChangeType, mChangeTypes))
                        return Errors.BuildBadRequestError(
                            "Unsupported change type '{0}'.", change.ChangeType);

                    if (String.IsNullOrEmpty(change.Path))
                        return Errors.BuildBadRequestError(
                            "Missing path in {0} change.", change.ChangeType);

                    // The expected algorithm can differ per path, so it is looked up for each
                    // change. This must come after the empty-path check because the path is the
                    // lookup key.
                    HashAlgorithmType hashAlgorithm = algorithmFilter.GetHashAlgorithmType(change.Path);

                    if (!ValidateChangeHash(change, hashAlgorithm, out IActionResult error))
                        return error;

                    // ItemType is only checked for added changes. That check runs first so that
                    // IsSymlinkPathMissing, which reads ItemType only for added changes, never
                    // sees a null or unknown item type.
                    if (change.ChangeType.Equals("added") && !IsAnyOf(change.ItemType, mItemTypes))
                        return Errors.BuildBadRequestError(
                            "Unsupported item type '{0}'.", change.ItemType);

                    if (IsMovedDestinationPathMissing(change))
                        return Errors.BuildBadRequestError("Missing destination path for moved item at '{0}'", change.Path);

                    if (IsSymlinkPathMissing(change))
                        return Errors.BuildBadRequestError(
                            "Missing symlink path for added symlink at '{0}'.", change.Path);
                }

                return Ok(mCheckinOperation.Checkin(
                    orgName, repoName, repId, branchName, branchId, checkinRequestModel, algorithmFilter, credentials, call));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Uploads a chunk for an specific file upload ID.
        /// </summary>
        ///
        /// <param name="orgName">The name of the existing organization that the repos
        /// identified in.</param>
        /// <param name="repoName">The name of the existing repository that the file
        /// identified in.</param>
        /// <param name="fileUploadId">The file upload ID of the file checking in.</param>
        /// <param name="segment">The segment to indicate where the chunk should be placed in.</param>
        /// <param name="md5">The md5 to indicate that the chunk must be discarded if it differs.</param>
        ///
        /// <response code="204">Empty response.</response>
        /// <response code="400">The request was incorrect, probably because of the segment or the md5 or because the file upload ID was not valid.</response>
        /// <response code="401">The user does not have enough permissions.</response>
        /// <response code="404">The specified repository was not found.</response>
        ///
        /// <remarks>
        /// <para>First you need to request an upload ID for the file using the <see cref="UploadFile"/> API endpoint.</para>
        /// <para>Over the Api requests are limited in size.</para>
        /// <para>Check the plastic documentation for details over this limitation.</para>
        /// <para>To solve this limitation you need to send the request using chunks.</para>
        /// <para>You need to:</para>
        /// <para>    - First create your paths in the repository destination. To do so you can issue a checkin with the paths scoped to all the "dir" type.</para>
        /// <para>    - Then upload the files using this method: per each file you'll need to get a file upload id and start sending the file in parts.</para>
        /// <para>    - Finally the rest of the info will be checked in, using the <see cref="Checkin"/> API endpoint. </para>
        ///
        /// <para>The data uploaded is a stream of 4MB, last part can be less</para>
        /// </remarks>
        [WebAdmin.Attributes.BinaryContent]
        [ProducesResponseType(typeof(void), 204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Consumes("application/octet-stream")]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        [HttpPost("organizations/{orgName}/repos/{repoName}/fileUpload/{fileUploadId}")]
        public IActionResult UploadChunk(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] Guid fileUploadId,
            [FromQuery][BindRequired] int segment,
            [FromQuery][BindRequired] string md5)
        {
            PlasticMethodCall call = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID credentials = mAuthenticateRequest.Authenticate(
                HttpContext, orgName, call);

            if (credentials == null)
                return Errors.BuildInvalidApiTokenError();

            RepId repId = mRepositoriesQuery.GetId(
                orgName, repoName, credentials, call);

            if (repId.Equals(RepId.Invalid))
                return Errors.BuildRepoNotFoundError(repoName);

            // Only the lower bound is checked here. The message also names the upper bound, the
            // segment count declared when the upload ID was requested.
            if (segment < 0)
                return Errors.BuildBadRequestError("Segment ID must be greater or equal to 0 and less than the declared segment length when the file upload ID was requested.");

            // BindRequired only makes the query parameter present. An empty value still binds and
            // is rejected here.
            if (String.IsNullOrEmpty(md5))
                return Errors.BuildBadRequestError("Missing MD5 hash.");

            // Guid.Empty is treated as no upload ID, matching the empty-Content convention used in
            // checkin changes.
            if(fileUploadId == Guid.Empty)
                return Errors.BuildBadRequestError("Invalid file upload ID.");

            // A request with no Content-Length header, such as one using chunked transfer
            // encoding, has no value here. It is rejected because the exact byte count is passed
            // on with the body stream.
            long? contentLength = HttpContext.Request.ContentLength;

            if (!contentLength.HasValue)
                return Errors.BuildBadRequestError("Missing content length.");

            // 4194304 is 4 * 1024 * 1024, the 4 MB chunk limit the endpoint documents. Only the
            // last segment of an upload may be shorter.
            const long CHECKIN_SCALE_CHUNK_SIZE = 4194304;
            if (contentLength > CHECKIN_SCALE_CHUNK_SIZE)
                return Errors.BuildBadRequestError("The uploaded data was more than 4MB long.");

            // The cast to int cannot overflow because contentLength is at most 4194304 here. The
            // upper bound of segment is not checked in this method. Any failure reason comes back
            // through error and is returned as a 400.
            if (mUploadCheckinData.TryUploadSegment(
                    orgName, repId, fileUploadId, segment, md5, Request.Body, (int)contentLength, credentials, call,
                    out string error))
                return NoContent();

            return Errors.BuildBadRequestError(error);
        }

        static bool ValidateChangeHash(
            CheckinRequestModel.ChangeInfo change, HashAlgorithmType hashAlgorithm,
            out IActionResult error)
        {
            // Cleared up front so every return path leaves error set, null on success.
            error = null;

            // An empty Content GUID means nothing was uploaded for this change, as with
            // directories, moves, deletes and symlinks. In that case a hash is optional, but if
            // one is given it must be the hash of empty content.
            if (change.Content == Guid.Empty)
                return ValidateEmptyChangeHash(change, hashAlgorithm, out error);

            if (change.Hash == null)
            {
                error = Errors.BuildBadRequestError(
                    "Missing hash for {0} item at '{1}'.", change.ChangeType, change.Path);
                return false;
            }

            if (String.IsNullOrEmpty(change.Hash.Value))
            {
                error = Errors.BuildBadRequestError(
                    "Missing hash value for {0} item at '{1}'.", change.ChangeType, change.Path);
                return false;
            }

            if (change.Hash.Algorithm != hashAlgorithm)
            {
                error = Errors.BuildBadRequestError(
                    "Invalid hash algorithm for {0} item at '{1}'. Expected: {2}, actual: {3}.",
                    change.ChangeType, change.Path, hashAlgorithm, change.Hash.Algorithm);
                return false;
            }

            // The value is hex text, two characters per byte. For SHA-1 (20 bytes) that is 40
            // characters, and for SHA-256 (32 bytes) it is 64.
            int expectedMd5HashLength = CryptoServices.GetHashLengthInBytes(hashAlgorithm);
            if (change.Hash.Value.Length != expectedMd5HashLength * 2)
            {
                error = Errors.BuildBadRequestError(
                    "Invalid {0} hash for {1} item at '{2}'.",
                    hashAlgorithm, change.ChangeType, change.Path);
                return false;
            }

            // The length is already fixed, so a "0x" prefix or separators fail here. Both cases
            // are accepted, and the reported position is zero-based.
            ReadOnlySpan<char> hexAsSpan = change.Hash.Value.AsSpan();

            for (int i = 0; i < hexAsSpan.Length; i++)
            {
                char c = hexAsSpan[i];

                bool isNumber = c >= '0' && c <= '9';
                bool isUppercaseHexDigit = c >= 'A' && c <= 'F';
                bool isLowercaseHexDigit = c >= 'a' && c <= 'f';

                bool isHexDigit = isNumber || isUppercaseHexDigit || isLowercaseHexDigit;

                if (!isHexDigit)
                {
                    error = Errors.BuildBadRequestError(
                        "Invalid {0} hash for {1} item at '{2}'. Found non-hexadecimal character at position {3}",
                        hashAlgorithm, change.ChangeType, change.Path, i);
                    return false;
                }
            }

            return true;
        }

        static bool ValidateEmptyChangeHash(
            CheckinRequestModel.ChangeInfo change,
            HashAlgorithmType hashAlgorithm,
            out IActionResult error)
        {
            // Cleared up front so every return path leaves error set, null on success.
            error = null;

            // Empty change hash is optional.
            // If it exists it must have the correct algorithm and value.

            if (change.Hash == null || String.IsNullOrEmpty(change.Hash.Value))
                return true;

            // The algorithm is checked before the value because the empty-content hash differs per
            // algorithm.
            if (change.Hash.Algorithm != hashAlgorithm)
            {
                error = Errors.BuildBadRequestError(
                    "Invalid hash algorithm for {0} item at '{1}'. Expected: {2}, actual: {3}.",
                    change.ChangeType, change.Path, hashAlgorithm, change.Hash.Algorithm);
                return false;
            }

            byte[] emptyChangeHash = CryptoServices.GetHashForEmptyContent(hashAlgorithm);
            // Convert.ToHexString produces uppercase text. The comparison below ignores case, so
            // lowercase client hashes also match.
            string emptyChangeHashString = Convert.ToHexString(emptyChangeHash);

            if (!String.Equals(change.Hash.Value, emptyChangeHashString, StringComparison.OrdinalIgnoreCase))
            {
                error = Errors.BuildBadRequestError(
                    "Invalid {0} hash for {1} item at '{2}'.",
                    hashAlgorithm, change.ChangeType, change.Path);
                return false;
            }

            return true;
        }

        static bool IsAnyOf(string target, string[] values)
        {
            // Matching is exact and case-sensitive, so "Added" is rejected. A null target never
            // matches because Equals(null) is false.
            return values.Any(value => value.Equals(target));
        }

        static bool IsMovedDestinationPathMissing(CheckinRequestModel.ChangeInfo change)
        {
            // DstPath is required only for moves. For other change types it is ignored.
            return change.ChangeType.Equals("moved") && String.IsNullOrEmpty(change.DstPath);
        }

        static bool IsSymlinkPathMissing(CheckinRequestModel.ChangeInfo change)
        {
            // The && order matters: ItemType is read only for added changes, which have already
            // passed the item type check.
            return change.ChangeType.Equals("added") && change.ItemType.Equals("symlink")
                && String.IsNullOrEmpty(change.SymlinkPath);
        }

        /// <summary>
        /// These are the only change type strings accepted, compared case-sensitively against the
        /// request.
        /// </summary>
        static string[] mChangeTypes = new string[] { "added", "changed", "moved", "deleted" };
        /// <summary>
        /// Item types are only required to be one of these for added changes.
        /// </summary>
        static string[] mItemTypes = new string[] { "symlink", "text", "bin", "dir" };

        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly IUploadCheckinData mUploadCheckinData;
        readonly ICheckinOperation mCheckinOperation;
    }
}
