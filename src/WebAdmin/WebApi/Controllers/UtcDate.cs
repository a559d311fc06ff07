/*
 * Converts an optional offset timestamp to its UTC DateTime and passes null through.
 */
using System;

namespace WebAdmin.WebApi.Controllers
{
    internal static class UtcDate
    {
        internal static DateTime? GetFromOffset(DateTimeOffset? dateTimeOffset)
        {
            if (!dateTimeOffset.HasValue)
                return null;

            // For example, 10:00+02:00 becomes 08:00 UTC.
            return dateTimeOffset.Value.UtcDateTime;
        }
    }
}
