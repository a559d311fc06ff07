/*
 * Extracts a numeric key from a job's JSON parameters string and exposes an endpoint that returns
 * a job by id. WorkbenchJobKey.TryGet reads only the top-level workbenchRepId string property. It
 * first reads a 1024-byte stack buffer holding as much of the UTF-8 JSON as fits. Only when that
 * prefix neither yields the property nor proves it absent does it convert the whole string into a
 * pooled array and read again. The repository id text is then packed into a 64-bit key. The
 * controller authenticates the caller and asks GetJob.TryGet for the job, answering 404 when none
 * is reported.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Unicode;

using Codice.CM.Common;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class WorkbenchJobKey
    {
        /// <summary>
        /// The stack buffer is left unzeroed, and only its first bytesWritten bytes are ever read,
        /// so its initial contents do not matter.
        /// </summary>
        [SkipLocalsInit]
        internal static bool TryGet(
            string parameters,
            out long key)
        {
            key = 0;

            // Null or empty parameters cannot hold the property, so no parsing is attempted.
            if (string.IsNullOrEmpty(parameters))
            {
                return false;
            }

            Span<byte> parametersJsonUtf8 = stackalloc byte[1024];
            Span<byte> parametersJsonUtf8Span = parametersJsonUtf8;

            // FromUtf16 writes as much as fits. Done means the whole string was converted, while
            // DestinationTooSmall leaves a prefix of bytesWritten bytes.
            OperationStatus status = Utf8.FromUtf16(parameters, parametersJsonUtf8Span, out _, out int bytesWritten);
            // This flag tells the reader whether more data could follow. With false it stops at an
            // incomplete token instead of throwing.
            bool bIsWholeJson = status == OperationStatus.Done;

            try
            {
                if (TryReadWorkbenchRepId(
                        parametersJsonUtf8Span[..bytesWritten],
                        bIsWholeJson,
                        out ReadOnlySpan<byte> repIdMainID))
                {
                    // The value span points into the stack buffer, so it is parsed here while the
                    // buffer is still in scope.
                    return TryParseRepId(repIdMainID, out key);
                }
            }
            catch (JsonException)
            {
                // Malformed JSON
                return false;
            }

            // The whole JSON was read and it holds no workbenchRepId.
            if (bIsWholeJson)
            {
                return false;
            }

            // Reached only when the converted prefix ran out before the property was found. An
            // example is a string longer than 1024 UTF-8 bytes whose workbenchRepId appears late.
            return TryGetFromWholeJson(
                parameters,
                out key);
        }

        /// <summary>
        /// Converts the whole string into a rented array sized by GetByteCount and reads it as
        /// complete JSON. Truncation can no longer occur, and malformed JSON now throws and yields
        /// false.
        /// </summary>
        static bool TryGetFromWholeJson(
            string parameters,
            out long key)
        {
            key = 0;

            int byteCount = Encoding.UTF8.GetByteCount(parameters);
            // Rent can return a longer array, so only the first byteCount bytes are given to the
            // reader.
            byte[] rentedJsonBytes = ArrayPool<byte>.Shared.Rent(byteCount);
            try
            {
                Encoding.UTF8.GetBytes(parameters, rentedJsonBytes);

                if (TryReadWorkbenchRepId(
                    rentedJsonBytes.AsSpan(0, byteCount),
                    bIsWholeJson: true,
                    out ReadOnlySpan<byte> repIdMainID))
                {
                    // The span refers to the rented array, so it is parsed before the finally
                    // block returns the array to the pool.
                    return TryParseRepId(repIdMainID, out key);
                }
            }
            catch (JsonException)
            {
                // Malformed JSON
                return false;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rentedJsonBytes);
            }

            return false;
        }

        /// <summary>
        /// Scans the top-level object's properties in order and returns the raw bytes of the first
        /// workbenchRepId string value. Nested values are skipped whole, so a workbenchRepId inside
        /// a nested object is not found. Returns false when the JSON is not an object, the value is
        /// not a string or the property is missing. With partial input it also returns false when
        /// the data runs out first.
        /// </summary>
        static bool TryReadWorkbenchRepId(
            ReadOnlySpan<byte> json,
            bool bIsWholeJson,
            out ReadOnlySpan<byte> workbenchRepId)
        {
            workbenchRepId = default;
            Utf8JsonReader reader = new(json, bIsWholeJson, default);

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                // ValueTextEquals compares the name after unescaping, whereas ValueSpan below
                // yields the value's raw bytes with any escape sequences left in place.
                bool bIsWorkbenchRepId = reader.ValueTextEquals(
                    "workbenchRepId"u8);

                if (!reader.Read())
                {
                    // Partial JSON
                    return false;
                }

                if (bIsWorkbenchRepId)
                {
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        return false;
                    }

                    workbenchRepId = reader.ValueSpan;
                    return true;
                }

                // Skips the whole value, nested objects and arrays included. It fails only when a
                // partial buffer ends inside that value.
                if (!reader.TrySkip())
                {
                    // Partial JSON
                    return false;
                }
            }

            // The object ended, or a token other than a property name appeared, without the
            // property being found.
            return false;
        }

        /// <summary>
        /// Accepts either a plain repId or repId_serverId, each a decimal uint. A plain value
        /// becomes the key unchanged. A pair packs serverId into the high 32 bits and repId into
        /// the low 32, so '12_3' gives 3 &lt;&lt; 32 | 12 = 12884901900 and '12' gives 12.
        /// Rejecting serverId 0 makes every pair key at least 2^32, so it never equals a plain key.
        /// </summary>
        static bool TryParseRepId(
            ReadOnlySpan<byte> workbenchRepId,
            out long key)
        {
            key = 0;
            // Only the first underscore splits the text; a second one stays in the serverId part
            // and makes its parse fail.
            int splitPos = workbenchRepId.IndexOf((byte)'_');

            if (splitPos == -1)
            {
                if (!TryParseNumber(
                        workbenchRepId,
                        out uint legacyRepId))
                {
                    return false;
                }

                key = legacyRepId;
                return true;
            }

            if (!TryParseNumber(
                    workbenchRepId[..splitPos],
                    out uint repId)
                || !TryParseNumber(
                    workbenchRepId[(splitPos + 1)..],
                    out uint serverId))
            {
                return false;
            }

            // Note: reject reps with serverId = 0
            if (serverId == 0)
            {
                return false;
            }

            key = (((long)serverId) << 32) | repId;
            return true;
        }

        /// <summary>
        /// Succeeds only when the whole span is a uint. Trailing bytes, or a value above
        /// uint.MaxValue, make it fail, and so does a leading zero unless the value is the single
        /// digit '0'.
        /// </summary>
        static bool TryParseNumber(
            scoped ReadOnlySpan<byte> value,
            out uint number)
        {
            if (!Utf8Parser.TryParse(value, out number, out int bytesConsumed))
            {
                return false;
            }

            if (bytesConsumed != value.Length)
            {
                return false;
            }

            // Reject numbers with leading zeros.
            if (bytesConsumed != 1 && value[0] == (byte)'0')
            {
                return false;
            }

            return true;
        }
    }

    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/jobs")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/jobs")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchJobsController : ControllerBase
    {
        public WorkbenchJobsController(
            IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet("{jobId:guid}")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(JobModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult GetJob(
            Guid jobId,
            string organizationName,
            Guid? projectGuid)
        {
            // Jobs are addressed by GUID alone. The organization defaults to empty on the route
            // without an organization segment.
            organizationName ??= string.Empty;

            PlasticMethodCall methodCall
                = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            SEID user = mAuthenticateRequest.Authenticate(
                HttpContext,
                organizationName,
                methodCall);

            if (user == null)
            {
                return Unauthorized();
            }

            // Fully qualified because inside this class the bare name GetJob would resolve to this
            // action method rather than the GetJob class. The controller's Url helper is passed
            // along.
            if (!WebAdmin.WorkbenchApi.Controllers.GetJob.TryGet(
                    organizationName,
                    jobId,
                    user,
                    methodCall,
                    Url,
                    out JobModel job))
            {
                // Any false result from TryGet becomes a 404 that quotes the job id.
                return BuildProblemResult.FromNotFoundMessage($"Job '{jobId}' not found.");
            }

            return Ok(job);
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
