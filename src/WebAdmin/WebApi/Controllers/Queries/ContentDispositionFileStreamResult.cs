/*
 * Streams a file with a Content-Disposition header marked inline or attachment, plus optional
 * Content-Encoding and cache-expiry headers, then lets the base FileStreamResult write the body.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class ContentDispositionFileStreamResult : FileStreamResult
    {
        /// <summary>
        /// True writes "inline" so the browser may display the content; false writes "attachment".
        /// </summary>
        public bool Inline;
        public string ContentEncoding;
        public DateTime? CacheExpiration;

        public ContentDispositionFileStreamResult(
            Stream fileStream, string contentType, bool inline, string contentEncoding,
            DateTime? cacheExpiration)
            : base(fileStream, contentType)
        {
            Inline = inline;
            ContentEncoding = contentEncoding;
            CacheExpiration = cacheExpiration;
        }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            ContentDispositionHeaderValue contentDisposition = new ContentDispositionHeaderValue(Inline ? "inline" : "attachment");

            // Reads FileDownloadName before it is cleared below, so inline responses still carry
            // the filename.
            contentDisposition.SetHttpFileName(FileDownloadName);
            context.HttpContext.Response.Headers.Add(HeaderNames.ContentDisposition, contentDisposition.ToString());

            // Clearing the name stops the base result from writing its own attachment disposition.
            if (Inline)
                FileDownloadName = null; // this will set Content-Disposition to inline 

            if (ContentEncoding != null)
                context.HttpContext.Response.Headers.Add(HeaderNames.ContentEncoding, ContentEncoding);

            if (CacheExpiration != null)
                AddCacheHeaders.AddExpirationHeaders(context.HttpContext.Response.Headers, CacheExpiration.Value);

            // All headers are added before this call because it starts the response body.
            return base.ExecuteResultAsync(context);
        }
    }
}
