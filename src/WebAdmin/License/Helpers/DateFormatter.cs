/*
 * Formats a date with the en-US culture as a two-digit day, abbreviated English month and
 * four-digit year joined by hyphens, whatever the server culture is.
 */
using System;

namespace WebAdmin.License.Helpers
{
    public static class DateFormatter
    {
        public static string FormatDate(DateTime date)
        {
            return date.ToString("dd-MMM-yyyy",
                new System.Globalization.CultureInfo("en-US"));
        }
    }
}
