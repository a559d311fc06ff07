/*
 * Carries the request's SEID in HttpContext.Items under its own key. GetSeid returns null for a
 * null context, a missing entry, or a value of another type.
 */
using System;

using Microsoft.AspNetCore.Http;

using Codice.CM.Common;

namespace WebAdmin
{
    public static class PlasticSeidHttpContextStorage
    {
        public static SEID GetSeid(HttpContext httpContext)
        {
            if (httpContext == null)
                return null;

            if (!httpContext.Items.TryGetValue(SEID_KEY, out object seidObj))
                return null;

            return seidObj as SEID;
        }

        internal static void SetSeid(SEID seid, HttpContext httpContext)
        {
            if (httpContext == null)
                return;

            httpContext.Items[SEID_KEY] = seid;
        }

        /// <summary>
        /// Turns an absent SEID into UnauthorizedAccessException, so callers receive either a
        /// non-null SEID or an exception.
        /// </summary>
        public static SEID FetchSeid(HttpContext httpContext)
        {
            SEID seid = GetSeid(httpContext);
            if (seid == null)
                throw new UnauthorizedAccessException();

            return seid;
        }

        const string SEID_KEY = "SEID";
    }
}
