/*
 * Keeps the PlasticMethodCall for the current request in HttpContext.Items under the 'call_stats'
 * key, so code later in the same request can read what an earlier step stored.
 */
using Microsoft.AspNetCore.Http;
using PlasticPipe.Server;

namespace WebAdmin
{
    public static class PlasticMethodCallHttpContextStorage
    {
        public static PlasticMethodCall GetPlasticMethodCallFromHttpContext(
            HttpContext httpContext)
        {
            if (!TryGetPlasticMethodCallFromHttContext(
                    httpContext, out PlasticMethodCall methodCall))
                return null;

            return methodCall;
        }

        /// <summary>
        /// Returns false with a null call when the context is null, nothing was stored, or the
        /// stored value is not a PlasticMethodCall.
        /// </summary>
        public static bool TryGetPlasticMethodCallFromHttContext(
            HttpContext httpContext,
            out PlasticMethodCall methodCall)
        {
            methodCall = null;

            if (httpContext == null)
                return false;

            if (!httpContext.Items.TryGetValue(
                CALL_STATS_KEY, out object plasticMethodCallObj))
                return false;

            methodCall = plasticMethodCallObj as PlasticMethodCall;

            return methodCall != null;
        }

        /// <summary>
        /// A null context is ignored. Storing a null call leaves a key that later reads report as
        /// absent.
        /// </summary>
        internal static void SetPlasticMethodCallIntoHttContext(
            PlasticMethodCall methodCall,
            HttpContext httpContext)
        {
            if (httpContext == null)
                return;

            httpContext.Items[CALL_STATS_KEY] = methodCall;
        }

        const string CALL_STATS_KEY = "call_stats";
    }
}
