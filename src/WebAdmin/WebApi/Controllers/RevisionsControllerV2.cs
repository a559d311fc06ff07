using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticGui;

using WebAdmin.WebApi.Exceptions;
using static WebAdmin.Services;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;
using WebAdmin.Attributes;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Net.Http.Headers;

using Newtonsoft.Json.Linq;
using Jose;
using Microsoft.OpenApi.Models;
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Serves one file revision under two route shapes, with or without the organization segment.
    /// requestType chooses raw bytes (Raw) or a JSON description of the content (Data).
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}/repositories/{repoName}/revisions/{revisionId}/{requestType}")]
    [Route("api/v2/repositories/{repoName}/revisions/{revisionId}/{requestType}")]
    [Consumes("application/json")]
    [Produces("application/octet-stream", "application/json", Type = typeof(FileStreamResult))]
    public class RevisionsControllerV2 : ControllerBase
    {
        readonly IRevisionsQuery mRevisionsQuery;

        /// <summary>
        /// One mebibyte, 1024 * 1024 bytes. The default size limits are multiples of it.
        /// </summary>
        const long MIB = 1048576;

        public RevisionsControllerV2(IRevisionsQuery revisionsQuery)
        {
            mRevisionsQuery = revisionsQuery;
        }

        /// <summary>
        /// Get a file revision for a specific item
        /// </summary>
        /// <param name="orgName">The organization name (account name)</param>
        /// <param name="repoName">The repository name</param>
        /// <param name="revisionId">The revision identifier</param>
        /// <param name="requestType">Request type, RAW returns the content of the file, DATA a JSON containing information about the file content</param>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request. The parameters are wrong.</response>
        /// <response code="404">Not found. The revision is not found.</response>
        /// <response code="405">Method not allowed.</response>
        /// <response code="413">Payload too large</response>
        /// <response code="500">Server error</response>
        [DeleteResponseFile]
        [HttpGet]
        [HttpHead]
        [HiddenMethod(OperationType.Head)]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(405)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetRevisionData(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long revisionId,
            [FromRoute] RevisionRequestType requestType,
            [FromQuery] long? limit,
            [FromQuery] string item,
            [FromHeader(Name = "X-Encryption-Key")] string encryptionKeyHeader,
            [FromQuery(Name = "encryptionToken")] string encryptionToken,
            [FromQuery(Name = "Content-Disposition")] string contentDisposition,
            [FromQuery(Name = "stream")] bool? stream = false)
        {
            // Only this GET/HEAD form accepts a token. The POST form takes the key straight from
            // the body.
            string encryptionKey = GetEncryptionKey(revisionId, encryptionKeyHeader, encryptionToken);

            // inline is true only when the query value is exactly "inline" (case-sensitive). Any
            // other value gives false, and a missing one gives null, which later reads as false.
            return GetRevisionResult(orgName, repoName, revisionId, requestType, limit, item,
                encryptionKey, contentDisposition?.Equals("inline"), stream);
        }

        /// <summary>
        /// Get a file revision for a specific item
        /// </summary>
        /// <param name="orgName">The organization name (account name)</param>
        /// <param name="repoName">The repository name</param>
        /// <param name="revisionId">The revision identifier</param>
        /// <param name="requestType">Request type, RAW returns the content of the file, DATA a JSON containing information about the file content</param>
        /// <param name="limit">The limit for the file size</param>
        /// <param name="getRevisionRequest">The query parameters in a body</param>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request. The parameters are wrong.</response>
        /// <response code="404">Not found. The revision is not found.</response>
        /// <response code="413">Payload too large</response>
        /// <response code="500">Server error</response>
        [DeleteResponseFile]
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult PostRevisionData(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long revisionId,
            [FromRoute] RevisionRequestType requestType,
            [FromQuery] long? limit,
            [FromBody] GetRevisionRequest getRevisionRequest,
            [FromQuery(Name = "Content-Disposition")] string contentDisposition,
            [FromQuery(Name = "stream")] bool? stream = false)
        {
            // Item and key come from the body here, so no token is ever decrypted on this path.
            return GetRevisionResult(orgName, repoName, revisionId, requestType, limit, getRevisionRequest.Item,
                getRevisionRequest.EncryptionKey, contentDisposition?.Equals("inline"), stream);
        }

        /// <summary>
        /// Validates if a key can be used to decrypt a content
        /// </summary>
        /// <param name="orgName">The organization name (account name)</param>
        /// <param name="repoName">The repository name</param>
        /// <param name="getRevisionRequest">The encryption key</param>
        /// <param name="revisionId">The revision identifier</param>
        /// <response code="204">Success</response>
        /// <response code="400">Bad request. The parameters are wrong.</response>
        /// <response code="404">Not found. The revision is not found.</response>
        /// <response code="413">Payload too large</response>
        /// <response code="500">Server error</response>
        [DeleteResponseFile]
        [HttpPost]
        [Route("/api/v2/organizations/{orgName}/repositories/{repoName}/revisions/validate-key")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(413)]
        [ProducesResponseType(500)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult CheckEncryptionKey(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] GetRevisionRequest getRevisionRequest,
            [FromQuery] long? revisionId)
        {
            PlasticPipe.Server.PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // revisionId is optional and is passed on as null when absent.
            bool isValidKey = mRevisionsQuery.ValidateKey(orgName, repId, getRevisionRequest.EncryptionKey, revisionId, seid, methodCall);
            // A rejected key is reported by throwing, not by returning an error result.
            if (!isValidKey)
            {
                throw new CryptographicException("Encryption error");
            }

            return NoContent();
        }

        IActionResult GetRevisionResult(
            string orgName,
            string repoName,
            long revisionId,
            RevisionRequestType requestType,
            long? limit,
            string item,
            string encryptionKey,
            bool? inline,
            bool? stream)
        {
            // stream defaults to false, so a HEAD without stream=true gets 405.
            if (HttpMethods.IsHead(ControllerContext.HttpContext.Request.Method) && 
                stream.HasValue && !stream.Value)
            {
                return Errors.BuildMethodNotAllowedError(
                    "The HEAD method is only allowed for stream requests.");
            }

            // The default depends on the request type. Data gets 20 * 1048576 = 20,971,520 bytes,
            // and other types get 150 * 1048576 = 157,286,400 bytes. The int factor widens to
            // long, so this cannot overflow.
            if (!limit.HasValue)
            {
                limit = (requestType == RevisionRequestType.Data ? 20 : 150) * MIB;
            }

            PlasticPipe.Server.PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            RepId repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // This runs after the default is applied, so only an explicit zero or negative limit
            // is rejected.
            if (limit <= 0)
            {
                return Errors.BuildBadRequestError("Expected a limit greater than 0 got {0}", limit);
            }

            try
            {
                // Both branches fall back to 404 when the query returns null. A missing item
                // defaults to the revision id as text, so revision 42 becomes "42". Raw content is
                // requested only for RevisionRequestType.Raw.
                return stream.GetValueOrDefault() ?
                    mRevisionsQuery.StreamRevisionContent(orgName, repId, revisionId,
                        limit.Value, item ?? revisionId.ToString(),
                        encryptionKey, requestType == RevisionRequestType.Raw, inline.GetValueOrDefault(), seid, methodCall) ??
                            BuildRevisionNotFoundError(revisionId) :
                    mRevisionsQuery.GetRevisionContent(orgName, repId, revisionId,
                        limit.Value, item ?? revisionId.ToString(),
                        encryptionKey, requestType == RevisionRequestType.Raw, inline.GetValueOrDefault(), seid, methodCall) ??
                            BuildRevisionNotFoundError(revisionId);
            }
            catch(FileTooLargeException e)
            {
                // A content-size failure becomes 413 with the exception's message. Other
                // exceptions propagate.
                return Errors.BuildPayloadTooLargeError(e.Message);
            }
        }

        /// <summary>
        /// Precedence is header key first, then token, otherwise null. A header key is returned
        /// as-is, even if it is empty.
        /// </summary>
        static string GetEncryptionKey(long revisionId, string encryptionKeyHeader, string encryptionToken)
        {
            var result = encryptionKeyHeader;

            if (result != null)
            {
                return result;
            }
            if (encryptionToken == null)
            {
                return null;
            }

            // The key needs to be 32 bytes as the JWE encryption is "A128CBC-HS256"
            const int ALG_KEY_LENGTH = 32;
            // The key is the first 32 UTF-8 bytes of the configured private key, not its first 32
            // characters. A configured key shorter than 32 bytes produces a shorter array.
            byte[] strBytes = Encoding.UTF8.GetBytes(Codice.CM.Server.ServerConf.Get().GetTokenPrivateKey());
            var key = strBytes.Take(ALG_KEY_LENGTH).ToArray();

            // DIR uses the key directly as the content key. A token sealed with another key, or
            // altered in any way, makes Decrypt throw.
            JweToken plainToken = JWE.Decrypt(encryptionToken, key, JweAlgorithm.DIR, JweEncryption.A128CBC_HS256);

            JObject jObject = JObject.Parse(plainToken.Plaintext);
            var encryptionKey = (string)jObject.GetValue("encryptionKey");
            // A token opens only the revision it names. A mismatch is refused even when the key
            // inside would work. A missing claim makes the cast throw.
            var tokenRevisionId = (long)jObject.GetValue("revisionId");
            if (tokenRevisionId != revisionId)
            {
                throw new UnauthorizedAccessException();
            }

            // exp is in Unix seconds, and both sides are compared in UTC with no grace period. A
            // token whose exp is 60 seconds after issue is refused from the 61st second.
            var exp = DateTimeOffset.FromUnixTimeSeconds((long)jObject.GetValue("exp")).UtcDateTime;
            if (DateTimeOffset.UtcNow > exp)
            {
                throw new UnauthorizedAccessException();
            }

            return encryptionKey;
        }

        static ActionResult BuildRevisionNotFoundError(long revisionId)
        {
            return Errors.BuildNotFoundResult($"The revision {revisionId} was not found.");
        }
    }
}
