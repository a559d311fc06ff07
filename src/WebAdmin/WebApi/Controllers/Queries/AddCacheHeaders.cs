/*
 * Adds browser cache headers for data that expires at a given UTC time. The Vary header is always
 * added; Cache-Control and Expires are only added when at least a second remains.
 */
using System;

using Microsoft.AspNetCore.Http;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class AddCacheHeaders
    {
        internal static void AddExpirationHeaders(IHeaderDictionary headers, DateTime dataExpiration)
        {
            headers.Add("Vary", "Origin");

            // dataExpiration is compared with UtcNow, so it must be in UTC. The "R" format prints
            // it without converting.
            TimeSpan timeFromCaching = dataExpiration - DateTime.UtcNow;
            if (timeFromCaching.TotalSeconds < 1)
                return;

            // The seconds are truncated, so 90.7 seconds left gives max-age=90.
            headers.Add("Cache-Control", $"private, max-age={(int)timeFromCaching.TotalSeconds}");
            headers.Add("Expires", dataExpiration.ToString("R"));
        }
    }
}
