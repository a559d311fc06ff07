/*
 * Serves line-by-line annotation of one revision over HTTP POST, with or without an organization
 * in the route. The org-less action forwards to the organization action with an empty name. That
 * action authenticates the caller, resolves the repository name to an id, then asks the annotate
 * query for the data. It passes the client certificate and the optional call context to each step
 * in that order.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Exceptions;
using PlasticPipe.PlasticProtocol.Messages;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class AnnotateController : ControllerBase
    {
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAnnotateQuery mAnnotateQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;

        public AnnotateController(
            IRepositoriesQuery repositoriesQuery,
            IAnnotateQuery annotateQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAnnotateQuery = annotateQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The int route constraint means a non-numeric revision segment never matches this action;
        /// the body carries the encryption key handed to the annotate query.
        /// </summary>
        [HttpPost("repos/{repoName}/revisions/{revisionId:int}/annotate")]
        [ProducesResponseType(typeof(IEnumerable<AnnotateModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult Get(
            [FromRoute] string repoName,
            [FromRoute] int revisionId,
            [FromBody] EncryptionKeyModel encryptionKeyModel)
        {
            // An empty organization name is also what a null org value becomes in the other
            // action, so both routes behave alike.
            return Get(string.Empty, repoName, revisionId, encryptionKeyModel);
        }

        [HttpPost("organizations/{orgName}/repos/{repoName}/revisions/{revisionId:int}/annotate")]
        [ProducesResponseType(typeof(IEnumerable<AnnotateModel>), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] int revisionId,
            [FromBody] EncryptionKeyModel encryptionKeyModel)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall callContext;
                // The call context is optional; when none is stored on the HttpContext, the out
                // value is still passed on as is to every query below.
                if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(
                    HttpContext, out callContext))
                {
                    // Marks the stored call as an internal read-only operation before it is used
                    // for authentication and the queries.
                    callContext.UpdateMethod(PlasticMethods.InternalReadOnly);
                }

                SEID serializedClientCert = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    callContext);

                // A null certificate means authentication failed, so nothing else runs and the
                // response is 401.
                if (serializedClientCert == null)
                    return Unauthorized();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName,
                    repoName,
                    serializedClientCert,
                    callContext);

                // An unknown repository comes back as RepId.Invalid rather than an exception and
                // is mapped to 404.
                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                IEnumerable<AnnotateModel> result = mAnnotateQuery.Get(
                    orgName,
                    repId,
                    revisionId,
                    encryptionKeyModel.EncryptionKey,
                    serializedClientCert,
                    callContext);

                // Only a null result maps to 404; an empty sequence is still returned as 200.
                if (result == null)
                    return NotFound();

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above becomes an error response here instead of
                // escaping the action.
                return Errors.BuildExceptionError(ex);
            }
        }
    }
}
