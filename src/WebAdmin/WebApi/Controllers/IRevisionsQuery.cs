/*
 * Declares reads of one revision in a repository given by RepId: its model, its optional size, its
 * content as a file stream or an action result, its segments, and a check of an encryption key.
 * Every member takes the caller's SEID and a method call.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Microsoft.AspNetCore.Mvc;

using PlasticPipe;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IRevisionsQuery
    {
        RevisionModel GetRevision(
            string orgName,
            RepId repId,
            long revisionId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns long?, so a size may be absent rather than zero.
        /// </summary>
        long? GetRevisionSize(
            string orgName,
            RepId repId,
            long revisionId,
            SEID seid,
            PlasticMethodCall methodCall);

        FileStreamResult GetRevisionContent(
            string organization,
            RepId repId,
            long revisionId,
            long sizeLimit,
            string downloadName,
            string encryptionKey,
            bool raw,
            bool inline,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes exactly the same parameters as GetRevisionContent, but returns a general
        /// IActionResult instead of a FileStreamResult.
        /// </summary>
        IActionResult StreamRevisionContent(
            string organization,
            RepId repId,
            long revisionId,
            long sizeLimit,
            string downloadName,
            string encryptionKey,
            bool raw,
            bool inline,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes no download name, encryption key or inline flag, only the size limit and the raw
        /// switch.
        /// </summary>
        FileStreamResult GetRevisionSegments(
            string organization,
            RepId repId,
            long revisionId,
            long sizeLimit,
            bool raw,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// The revision id is nullable here, unlike in every other member of this interface.
        /// </summary>
        bool ValidateKey(
            string organization,
            RepId repId,
            string encryptionKey,
            long? revisionId,
            SEID seid,
            PlasticMethodCall methodCall);

    }

    public enum RevisionRequestType
    {
        Raw,
        Data,
    }
}
