/*
 * Carries what is needed to answer a request for one revision's content, such as its ids, size,
 * hash, decryptor, disposition, name, cache expiry and user, and writes nothing itself. When MVC
 * runs the result, ExecuteResultAsync resolves an IActionResultExecutor<RevisionContentResult>
 * from the request's services and hands it this object. Build fills the values from a RevisionInfo
 * and leaves the forced content type, forced encoding and segment null.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

using Codice.CM.Common;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public sealed class RevisionContentResult : ActionResult
    {
        /// <summary>
        /// Public mutable fields, so callers can change them after construction and before the
        /// executor reads them.
        /// </summary>
        public ContentDisposition Disposition;

        public DateTime? CacheExpiration;

        readonly string mName;

        public uint OrgId { get; }
        public RepId RepId { get; }
        public long RevisionId { get; }
        public long RevisionSize { get; }
        public HashInfo? RevisionHash { get; }

        public string ForcedContentType { get; }
        public string ForcedContentEncoding { get; }
        public long? Segment { get; }

        public IDataDecryptor Decryptor { get; }

        public string FileName
        {
            get
            {
                // A null name falls back to the revision id, so revision 42 without a name gives
                // "42.bin".
                return mName ?? $"{RevisionId}.bin";
            }
        }

        public SEID User { get; }

        /// <summary>
        /// Id, size and hash come from revInfo; forced content type, encoding and segment are
        /// passed as null.
        /// </summary>
        public static RevisionContentResult Build(
            uint orgId,
            RepId repId,
            RevisionInfo revInfo,
            IDataDecryptor decryptor,
            ContentDisposition disposition,
            string name,
            DateTime? cacheExpiration,
            SEID user)
        {
            return new RevisionContentResult(
                orgId,
                repId,
                revInfo.Id,
                revInfo.Size,
                revInfo.Hash,
                null,
                null,
                null,
                decryptor,
                disposition,
                name,
                cacheExpiration,
                user);
        }

        public RevisionContentResult(
            uint orgId,
            RepId repId,
            long revisionId,
            long revisionSize,
            HashInfo? revisionHash,
            string forcedContentType,
            string forcedContentEncoding,
            long? segment,
            IDataDecryptor decryptor,
            ContentDisposition disposition,
            string name,
            DateTime? cacheExpiration,
            SEID user)
        {
            OrgId = orgId;
            RepId = repId;
            RevisionId = revisionId;
            RevisionSize = revisionSize;
            RevisionHash = revisionHash;
            ForcedContentType = forcedContentType;
            ForcedContentEncoding = forcedContentEncoding;
            Segment = segment;
            mName = name;
            Disposition = disposition;
            Decryptor = decryptor;
            CacheExpiration = cacheExpiration;
            User = user;
        }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            //We do want to NOT call "base", we do NOT define a view.

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // GetRequiredService throws InvalidOperationException when no executor for this type
            // is registered, rather than returning null.
            IActionResultExecutor<RevisionContentResult> executor =
                context.HttpContext.RequestServices.GetRequiredService
                    <IActionResultExecutor<RevisionContentResult>>();

            return executor.ExecuteAsync(context, this);
        }

        /// <summary>
        /// Tells the executor whether the content is offered as a download or shown in place.
        /// </summary>
        public enum ContentDisposition
        {
            Attachment,
            Inline
        }
    }
}
