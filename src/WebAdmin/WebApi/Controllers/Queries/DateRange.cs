using System;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class DateRange
    {
        /// <summary>
        /// Both bounds are inclusive, and a missing bound leaves that side open. A value equal to
        /// start or end matches.
        /// </summary>
        internal static bool Between(System.DateTime value, System.Nullable<System.DateTime> start, System.Nullable<System.DateTime> end)
        {
            // If both start and end are not set, we consider it as a match
            if (!start.HasValue && !end.HasValue)
                return true;

            if (!start.HasValue)
                return value <= end.Value;

            if (!end.HasValue)
                return value >= start.Value;

            return (start.Value <= value) && (value <= end.Value);
        }
    }
}
