using System;
using System.Net.Http;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Exceptions;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Every endpoint checks in the same order: version, authentication, repository lookup, limit,
    /// then content. Each org-less route delegates to its organization variant.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Produces("application/octet-stream", "application/json", Type = typeof(FileStreamResult))]
    [Consumes("application/json")]
    [Route("api/v1")]
    public class RevisionsController : ControllerBase
    {
        public RevisionsController(
            IRepositoriesQuery repositoriesQuery,
            IRevisionsQuery revisionsQuery,
            IAuthenticateRequest authenticateRequest,
            ITokenBuilder tokenBuilder)
        {
            mRepositoriesQuery = repositoriesQuery;
            mRevisionsQuery = revisionsQuery;
            mAuthenticateRequest = authenticateRequest;
            mTokenBuilder = tokenBuilder;
        }

        /// <summary>
        /// Returns the contents of the specified Revision using X-Encryption-Key to decrypt it.
        /// </summary>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="token">The token used to download</param>
        /// <param name="limit">The max number of bytes to process. Defaults to 20MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpGet("repos/{repoName}/revisions/{revisionId:int}/data")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionData(
            [FromRoute]string repoName,
            [FromRoute]int revisionId,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]string token,
            [FromQuery]long limit = 20971520,
            [FromQuery]int version = 1)
        {
            // Org-less routes forward string.Empty as the organization. Every check and lookup
            // then runs with that empty name.
            return GetRevisionData(string.Empty, repoName, revisionId, encryptionKey, token, limit, version);
        }

        /// <summary>
        /// Returns the contents of the specified Revision.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="token">The token used to download</param>
        /// <param name="limit">The max number of bytes to process. Defaults to 20MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpGet("organizations/{orgName}/repos/{repoName}/revisions/{revisionId:int}/data")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionData(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromRoute]int revisionId,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]string token,
            [FromQuery]long limit = 20971520,
            [FromQuery]int version = 1)
        {
            // The version is validated before authentication, so an unsupported version returns
            // 400 even without valid credentials.
            if (version != 1 && version != 2)
            {
                return Errors.BuildBadRequestError("Expected version 1 or 2, got '{0}' instead",
                    version);
            }

            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Without a token the caller authenticates normally. With one, the token is
                // checked against this org, repo and revision, which is how links from
                // GetRevisionDataUrl are accepted here.
                SEID seid = string.IsNullOrEmpty(token) ?
                    mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall) :
                    mAuthenticateRequest.AuthenticateDownload(HttpContext, orgName, repoName,
                        revisionId.ToString(), token, methodCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                RepId repositoryId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repositoryId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // The limit is validated only after authentication and the repository lookup, so
                // an unauthenticated caller gets 401 and an unknown repository gets 404 before a
                // bad limit gives 400. The default 20971520 is 20 * 1048576, that is 20 MiB.
                if (limit <= 0)
                {
                    return Errors.BuildBadRequestError("Expected a limit greater than 0 got {0}", limit);
                }

                // The inner try keeps FileTooLargeException from reaching the outer catch-all,
                // which would report it as a generic error instead of 413.
                try
                {
                    FileStreamResult revisionContent = null;
                    switch (version)
                    {
                        case 1:
                            // Version 1 returns the full content and needs the encryption key.
                            // Version 2 returns segments and is not given the key.
                            revisionContent = mRevisionsQuery.GetRevisionContent(orgName, repositoryId,
                                revisionId, limit, revisionId.ToString(), encryptionKey, false, false, seid, methodCall);
                            break;
                        case 2:
                            revisionContent = mRevisionsQuery.GetRevisionSegments(orgName, repositoryId,
                                revisionId, limit, false, seid, methodCall);
                            break;
                    }

                    // A null result from either query means the revision was not found, and it
                    // maps to 404.
                    return revisionContent ?? BuildRevisionNotFoundError(revisionId);
                }
                catch (FileTooLargeException ex)
                {
                    return Errors.BuildPayloadTooLargeError(ex.Message);
                }
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns a URL to download the specified Revision, revisionId is the changeset number on the
        /// repository dimension.
        /// </summary>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="expiration">Expiration time span in seconds (15 * 60 default. 24 * 60 * 60 max)</param>
        /// <param name="limit">The max number of bytes for get the revision raw. Defaults to 150MB</param>
        [HttpGet("repos/{repoName}/revisions/{revisionId:int}/url")]
        [ProducesResponseType(200, Type = typeof(RevisionDownloadUrlModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionDataUrl(
            [FromRoute]string repoName,
            [FromRoute]int revisionId,
            [FromQuery]uint expiration = 900,
            [FromQuery]long limit = 157286400)
        {
            // Org-less routes forward string.Empty as the organization, and GetContentUrl turns
            // that into a link without the organizations segment.
            return GetRevisionDataUrl(string.Empty, repoName, revisionId, expiration, limit);
        }

        /// <summary>
        /// Returns a URL to download the specified Revision, revisionId is the changeset number on the
        /// repository dimension.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="expiration">Expiration time span in seconds (15 * 60 default. 24 * 60 * 60 max)</param>
        /// <param name="limit">The max number of bytes for get the revision raw. Defaults to 150MB</param>
        [HttpGet("organizations/{orgName}/repos/{repoName}/revisions/{revisionId:int}/url")]
        [ProducesResponseType(200, Type = typeof(RevisionDownloadUrlModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionDataUrl(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromRoute]int revisionId,
            [FromQuery]uint expiration = 900,
            [FromQuery]long limit = 157286400) // 150MB
        {
            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                RepId repositoryId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repositoryId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                if (limit <= 0)
                {
                    return Errors.BuildBadRequestError("Expected a limit greater than 0 got {0}", limit);
                }

                // A null size means the revision does not exist for this caller, and that case
                // returns 404 before any token is built.
                long? revisionSize = mRevisionsQuery.GetRevisionSize(orgName, repositoryId, revisionId,
                    seid, methodCall);

                if (revisionSize == null)
                {
                    return BuildRevisionNotFoundError(revisionId);
                }

                // The size is checked before a token is issued, so a link is only handed out for a
                // revision that fits the limit. For example, with the default limit of 157286400
                // bytes (150 * 1048576) a 200 MiB revision returns 413 here instead of a link.
                if (revisionSize > limit)
                {
                    return Errors.BuildPayloadTooLargeError(
                        FileTooLargeException.GetMessage(limit, (long) revisionSize));
                }

                TimeSpan expirationTimeSpan = GetExpirationTimeSpan(expiration);
                // The reported Expiration comes from its own UtcNow reading, taken just before the
                // token is built, so it can differ slightly from the instant the token itself
                // expires.
                DateTime expirationTime = DateTime.UtcNow.Add(expirationTimeSpan);

                // The token is bound to orgName, repoName and revisionId.ToString().
                // GetRevisionRaw passes the same three values to AuthenticateDownload, so these
                // must stay formatted identically on both sides or the issued link will not
                // authenticate.
                string token = mTokenBuilder.BuildDownloadToken(
                    orgName, seid.Data, repoName, revisionId.ToString(), Authentication.Storage.SecretToken.Get(), expirationTimeSpan);

                var revisionDownloadUrlModel = new RevisionDownloadUrlModel
                {
                    Expiration = expirationTime,
                    DownloadUrl = GetContentUrl(
                        orgName,
                        repoName,
                        revisionId,
                        token,
                        limit,
                        Request?.Scheme ?? "http",
                        Request?.Host.ToString() ?? "localhost")
                };

                return Ok(revisionDownloadUrlModel);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns a multipart response with each Revision content per part.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="limit">The max number of bytes to process. Defaults to 20MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpGet("organizations/{orgName}/repos/{repoName}/revisions/data")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionsData(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromQuery]long[] revisionId,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]long limit = 20971520,
            [FromQuery]int version = 1)
        {
            return GetRevisionDataInt(orgName, repoName, revisionId, limit, version, encryptionKey);
        }

        /// <summary>
        /// Returns a multipart response with each Revision content per part.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="request">POST body</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="limit">The max number of bytes to process. Defaults to 20MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpPost("organizations/{orgName}/repos/{repoName}/revisions/data")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionsData(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromQuery]long[] revisionId,
            [FromBody]GetRevisionDataRequest request,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]long limit = 20971520,
            [FromQuery]int version = 1)
        {
            // for back-compatibility reasons I need to keep the revisionId query too and not change the route
            if (request.RevisionIds != null)
            {
                revisionId = request.RevisionIds;
            }

            return GetRevisionDataInt(orgName, repoName, revisionId, limit, version, encryptionKey);
        }

        /// <summary>
        /// Returns the contents of the specified Revision.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="request">All the requested revisions in a body post request</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="limit">The max number of bytes to process. Defaults to 20MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpPost("organizations/{orgName}/repos/{repoName}/revisions/raw")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionsRaw(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromBody]GetRevisionsRawRequest request,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]long limit = 20971520,
            [FromQuery]int version = 1)
        {
            if (version != 1 && version != 2)
            {
                return Errors.BuildBadRequestError("Expected version 1 or 2, got '{0}' instead",
                    version);
            }

            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                RepId repositoryId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repositoryId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                if (limit <= 0)
                {
                    return Errors.BuildBadRequestError("Expected a limit greater than 0 got {0}", limit);
                }

                // The boundary text "boundary" must match the one written in the Content-Type of
                // the returned FileStreamResult below. Changing one without the other makes the
                // multipart body unparseable for clients.
                MultipartFormDataContent multipartContent = new MultipartFormDataContent("boundary");
                // An empty Revisions list produces a multipart body with no parts, not an error.
                foreach (RevisionRequestInfo revision in request.Revisions)
                {   
                    FileStreamResult revisionContent = null;
                    switch (version)
                    {
                        case 1:
                            // The raw endpoints pass true in the argument position where the data
                            // endpoints pass false. Keep each call consistent with its siblings of
                            // the same kind.
                            revisionContent = mRevisionsQuery.GetRevisionContent(orgName, repositoryId,
                                revision.Id, limit, revision.Item, encryptionKey, true, false, seid, methodCall);
                            break;
                        case 2:
                            revisionContent = mRevisionsQuery.GetRevisionSegments(orgName, repositoryId,
                                revision.Id, limit, true, seid, methodCall);
                            break;
                    }

                    // A single missing revision aborts the whole request with 404. Parts already
                    // added are discarded and no partial multipart response is sent.
                    if (revisionContent == null)
                    {
                        return BuildRevisionNotFoundError(revision.Id);
                    }

                    var content = new StreamContent(revisionContent.FileStream);
                    content.Headers.Add("Content-Type", revisionContent.ContentType);
                    // The file name falls back to the request entry's text when the query gives no
                    // download name.
                    string fileName = revision.ToString();
                    if (!string.IsNullOrWhiteSpace(revisionContent.FileDownloadName))
                    {
                        fileName = revisionContent.FileDownloadName;
                    }

                    // Each part is named by its revision id. Repeated ids yield repeated parts,
                    // one per occurrence.
                    multipartContent.Add(content, revision.Id.ToString(), fileName);
                }

                // Range processing lets clients request byte ranges of the combined multipart
                // stream.
                return new FileStreamResult(multipartContent.ReadAsStream(), "multipart/form-data; boundary=boundary")
                {   
                    EnableRangeProcessing = true
                };
            }
            catch (FileTooLargeException ex)
            {
                return Errors.BuildPayloadTooLargeError(ex.Message);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns the contents of the specified Revision.
        /// </summary>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="token">Access token to download the revision raw data</param>
        /// <param name="item">The specific file or directory within the revision</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="limit">The max number of bytes for get the revision raw. Defaults to 150MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpGet("repos/{repoName}/revisions/{revisionId:int}/raw")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionRaw(
            [FromRoute]string repoName,
            [FromRoute]int revisionId,
            [FromQuery]string token,
            [FromQuery]string item,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]long limit = 157286400,
            [FromQuery]int version = 1)
        {
            // Org-less routes forward string.Empty as the organization. It must match the empty
            // org the download token was built with.
            return GetRevisionRaw(string.Empty, repoName, revisionId, token, item, encryptionKey, limit, version);
        }

        /// <summary>
        /// Returns the contents of the specified Revision.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="token">Access token to download the revision raw data</param>
        /// <param name="item">The specific file or directory within the revision</param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        /// <param name="limit">The max number of bytes for get the revision raw. Defaults to 150MB</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 (default) will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        [DeleteResponseFile]
        [HttpGet("organizations/{orgName}/repos/{repoName}/revisions/{revisionId:int}/raw")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionRaw(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromRoute]int revisionId,
            [FromQuery]string token,
            [FromQuery]string item,
            [FromHeader(Name = "X-Encryption-Key")]string encryptionKey,
            [FromQuery]long limit = 157286400,
            [FromQuery]int version = 1)
        {
            if (version != 1 && version != 2)
            {
                return Errors.BuildBadRequestError("Expected version 1 or 2, got '{0}' instead",
                    version);
            }

            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // This route always authenticates through the download token, unlike the data
                // routes, which fall back to regular authentication when no token is given.
                SEID seid = mAuthenticateRequest.AuthenticateDownload(HttpContext, orgName, repoName,
                    revisionId.ToString(), token, methodCall);

                if (seid == null)
                {
                    // Unlike the other endpoints, a failed check here returns a bare 401 without
                    // an ErrorResponse body.
                    return Unauthorized();
                }

                RepId repositoryId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repositoryId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                if (limit <= 0)
                {
                    return Errors.BuildBadRequestError("Expected a limit greater than 0 got {0}", limit);
                }

                // The inner try keeps FileTooLargeException from reaching the outer catch-all, so
                // an oversized revision returns 413.
                try
                {
                    FileStreamResult revisionContent = null;
                    switch (version)
                    {
                        case 1:
                            revisionContent = mRevisionsQuery.GetRevisionContent(orgName, repositoryId, revisionId,
                                limit, item ?? revisionId.ToString(), encryptionKey, true, false, seid, methodCall);
                            break;
                        case 2:
                            revisionContent = mRevisionsQuery.GetRevisionSegments(orgName, repositoryId, revisionId,
                                limit, true, seid, methodCall);
                            break;
                    }

                    // A null result from either query means the revision was not found, and it
                    // maps to 404.
                    return revisionContent ?? BuildRevisionNotFoundError(revisionId);
                }
                catch (FileTooLargeException ex)
                {
                    return Errors.BuildPayloadTooLargeError(ex.Message);
                }
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns a Revision in a Repository.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        [HttpGet("organizations/{orgName}/repos/{repoName}/revisions/{revisionId:int}")]
        [ProducesResponseType(200)]
        public IActionResult GetRevision(
            [FromRoute]string orgName,
            [FromRoute]string repoName,
            [FromRoute]int revisionId)
        {
            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                RepId repositoryId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repositoryId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                var revision = mRevisionsQuery.GetRevision(orgName, repositoryId, revisionId, seid, methodCall);

                // A null revision maps to 404. Unlike the data endpoints, there is no limit or
                // version check here.
                return revision == null ? Errors.BuildRevisionNotFoundError(revisionId) : Ok(revision);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns a multipart response with each Revision content per part.
        /// </summary>
        /// <param name="orgName">The requested organization name</param>
        /// <param name="repoName">The requested repository name</param>
        /// <param name="revisionId">The specific revision id in the repository</param>
        /// <param name="limit">The max number of bytes to process</param>
        /// <param name="version">
        /// The remote format the server will be using to send back files data.
        /// 1 will returns item by item empty ones when compared with the client files.
        /// 2 will just send back the items that need to be downloaded.
        /// </param>
        /// <param name="encryptionKey">The encryption key owner assets encrypted the items with</param>
        IActionResult GetRevisionDataInt(
            string orgName,
            string repoName,
            long[] revisionId,
            long limit,
            int version,
            string encryptionKey)
        {
            if (version != 1 && version != 2)
            {
                return Errors.BuildBadRequestError("Expected version 1 or 2, got '{0}' instead",
                    version);
            }

            try
            {
                PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                RepId repositoryId = mRepositoriesQuery.GetId(orgName, repoName, seid, methodCall);

                if (repositoryId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                if (limit <= 0)
                {
                    return Errors.BuildBadRequestError("Expected a limit greater than 0 got {0}", limit);
                }

                // The boundary text must match the "boundary=boundary" Content-Type returned
                // below.
                MultipartFormDataContent multipartContent = new MultipartFormDataContent("boundary");
                foreach (var currentRevisionId in revisionId)
                {
                    // The ids bind as long but the queries take int, so each id is narrowed here.
                    int revId = (int) currentRevisionId;
                    FileStreamResult revisionContent = null;
                    switch (version)
                    {
                        case 1:
                            revisionContent = mRevisionsQuery.GetRevisionContent(orgName, repositoryId,
                                revId, limit, revId.ToString(), encryptionKey, false, false, seid, methodCall);
                            break;
                        case 2:
                            revisionContent = mRevisionsQuery.GetRevisionSegments(orgName, repositoryId,
                                revId, limit, false, seid, methodCall);
                            break;
                    }

                    // A single missing revision aborts the whole request with 404 and drops the
                    // parts built so far.
                    if (revisionContent == null)
                    {
                        return BuildRevisionNotFoundError(revId);
                    }

                    var content = new StreamContent(revisionContent.FileStream);
                    content.Headers.Add("Content-Type", revisionContent.ContentType);
                    // The file name falls back to the revision id when the query gives no download
                    // name.
                    string fileName = revId.ToString();
                    if (!string.IsNullOrWhiteSpace(revisionContent.FileDownloadName))
                    {
                        fileName = revisionContent.FileDownloadName;
                    }

                    multipartContent.Add(content, revId.ToString(), fileName);
                }

                return new FileStreamResult(multipartContent.ReadAsStream(), "multipart/form-data; boundary=boundary")
                {
                    EnableRangeProcessing = true
                };
            }
            catch (FileTooLargeException ex)
            {
                return Errors.BuildPayloadTooLargeError(ex.Message);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Takes a long so both the int route ids and the long multi-revision ids can be reported.
        /// </summary>
        static ActionResult BuildRevisionNotFoundError(long revisionId)
        {
            return Errors.BuildNotFoundResult(string.Format("The revision {0} was not found.", revisionId));
        }

        string GetContentUrl(
            string orgName,
            string repoName,
            int revisionId,
            string token,
            long limit,
            string scheme,
            string host)
        {
            // An empty orgName drops the "/organizations/{org}" segment, so the link hits the
            // org-less route, which forwards string.Empty again and matches the token. For
            // example, org "org1", repo "r", revision 7 gives
            // "{scheme}://{host}/api/v1/organizations/org1/repos/r/revisions/7/raw?token=...&limit=...".
            string orgPath = string.IsNullOrEmpty(orgName) ? string.Empty : "/organizations/" + orgName;
            return string.Format(
                "{0}://{1}/api/v1{2}/repos/{3}/revisions/{4}/raw?token={5}&limit={6}",
                scheme, host, orgPath, repoName, revisionId, token, limit);
        }

        static TimeSpan GetExpirationTimeSpan(uint? expirationInSeconds)
        {
            // Only reached with null when called directly, since the endpoints bind a uint that
            // defaults to 900 seconds, the same 15 minutes.
            if (expirationInSeconds == null)
            {
                return TimeSpan.FromMinutes(15);
            }

            // A zero or any value above 86400 seconds (24 * 60 * 60) is clamped to 24 hours rather
            // than rejected, so expiration=0 gives a day-long link, not an already expired one.
            // For example, 100000 becomes 86400 and 600 stays 600.
            if (expirationInSeconds == 0 ||
                expirationInSeconds > 24 * 60 * 60)
            {
                expirationInSeconds = 24 * 60 * 60;
            }

            // The cast to int cannot overflow because the value is at most 86400 by this point.
            return TimeSpan.FromSeconds((int) expirationInSeconds);
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IRevisionsQuery mRevisionsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly ITokenBuilder mTokenBuilder;

        const long MIB = 1048576;
    }
}
