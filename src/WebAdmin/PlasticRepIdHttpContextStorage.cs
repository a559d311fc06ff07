/*
 * Stores the request's RepId in HttpContext.Items so later code in the same request can read it.
 * GetRepId returns null when the context or the entry is missing, or when the entry holds another
 * type.
 */
using Microsoft.AspNetCore.Http;

using Codice.CM.Common;

namespace WebAdmin
{
    public static class PlasticRepIdHttpContextStorage
    {
        public static RepId? GetRepId(HttpContext httpContext)
        {
            if (httpContext == null)
                return null;

            if (!httpContext.Items.TryGetValue(REP_ID_KEY, out object repIdObj))
                return null;

            return repIdObj as RepId?;
        }

        internal static void SetRepId(RepId repId, HttpContext httpContext)
        {
            if (httpContext == null)
                return;

            httpContext.Items[REP_ID_KEY] = repId;
        }

        /// <summary>
        /// Throws a CmException with key REP_NOT_FOUND when no id is stored;
        /// BuildProblemDetails.FromException maps that key to a 404 response.
        /// </summary>
        public static RepId FetchRepId(HttpContext httpContext, string repoName)
        {
            RepId? repId = GetRepId(httpContext);
            if (repId == null)
                throw new CmException(
                    "REP_NOT_FOUND",
                    new object[] { repoName });

            return repId.Value;
        }

        const string REP_ID_KEY = "REP_ID";
    }
}
