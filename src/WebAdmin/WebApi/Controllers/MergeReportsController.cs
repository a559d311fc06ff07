/*
 * Accepts a merge report for a named mergebot and saves it to a file path chosen from the mergebot
 * name and the report's timestamp. The action authenticates the request, rejects mergebot names
 * that are not a single plain file name, and only then stores the report. It has no try/catch, so
 * exceptions from storage propagate out of the action.
 */
using System;
using System.IO;

using Codice.CM.Server.Devops;
using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

using Microsoft.AspNetCore.Mvc;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class MergeReportsController : ControllerBase
    {
        public MergeReportsController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        ///  Report a merge started.
        /// </summary>
        [HttpPut("mergereports/{mergebotName}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401, Type = typeof(void))]
        [ProducesResponseType(400, Type = typeof(string))]
        public IActionResult ReportMerge(
            [FromRoute] string mergebotName,
            [FromBody] MergeReport mergeReport)
        {
            PlasticMethodCall methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            SEID authenticatedUser = mAuthenticateRequest.Authenticate(
                HttpContext,
                string.Empty,
                methodCall);

            // Failed authentication gets a bare 401 with no error body.
            if (authenticatedUser == null)
                return Unauthorized();

            if (!IsMergebotValid(mergebotName))
                return BadRequest($"Mergebot {mergebotName} is not valid");

            uint organizationId = 0;
            string mergebotId = mergebotName;

            // A report without a Timestamp is filed under the current UTC time.
            string mergeReportFilename = MergeReportsStorage.GetFilePath(
                organizationId,
                mergebotId,
                mergeReport.Timestamp ?? DateTime.UtcNow);

            MergeReportsStorage.SaveMergeReport(mergeReport, mergeReportFilename);

            return Ok();
        }

        /// <summary>
        /// Allows only names usable as one file name: null, empty, "." and "..", any '/' or '\\',
        /// and any character from Path.GetInvalidFileNameChars are rejected, so the name stays a
        /// single path component.
        /// </summary>
        private static bool IsMergebotValid(string mergebotName)
        {
            if (string.IsNullOrEmpty(mergebotName))
                return false;

            if (mergebotName == "." || mergebotName == "..")
                return false;

            if (mergebotName.IndexOf('/') != -1 || mergebotName.IndexOf('\\') != -1)
                return false;

            return mergebotName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
