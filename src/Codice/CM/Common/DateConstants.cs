using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// The words a query may give instead of a date: "today", "yesterday", "this week",
    /// "this month" and "this year". Each stands for the local start of that day or period,
    /// returned in UTC like any other date of a query.
    /// </summary>
    public static class DateConstants
    {
        public static bool IsDateConstant(string value)
        {
            return GetLocalStart(value).HasValue;
        }

        public static DateTime TranlateDateConstant(string value)
        {
            DateTime? localStart = GetLocalStart(value);

            if (!localStart.HasValue)
                throw new ArgumentException("Not a date constant: " + value);

            return localStart.Value.ToUniversalTime();
        }

        static DateTime? GetLocalStart(string value)
        {
            if (value == null)
                return null;

            DateTime today = DateTime.Now.Date;

            switch (value.Trim().ToLowerInvariant())
            {
                case "today":
                    return today;
                case "yesterday":
                    return today.AddDays(-1);
                case "this week":
                    // Weeks start on Monday.
                    return today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                case "this month":
                    return new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Local);
                case "this year":
                    return new DateTime(today.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);
                default:
                    return null;
            }
        }
    }
}
