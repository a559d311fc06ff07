/*
 * Maps the DevOps dashboard's status enums, counts and type flags to CSS classes and display text.
 * Each status enum has one overload for the class and one for the name. Any value not listed in a
 * switch falls through to an empty string, so the view gets no class or label rather than an
 * error.
 */
using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Helpers
{
    public static class DashboardHelper
    {
        /// <summary>
        /// Running shows as text-success and Stopped as text-danger; the plug overload below uses
        /// the same two classes, so both lists color their states alike.
        /// </summary>
        public static string ClassForStatus(MergebotStatus status)
        {
            switch (status)
            {
                case MergebotStatus.Running:
                    return "text-success";
                case MergebotStatus.Stopped:
                    return "text-danger";
            }
            return string.Empty;
        }

        public static string ClassForStatus(PlugStatus status)
        {
            switch (status)
            {
                case PlugStatus.Connected:
                    return "text-success";
                case PlugStatus.NotConnected:
                    return "text-danger";
            }
            return string.Empty;
        }

        public static string NameForStatus(MergebotStatus status)
        {
            switch (status)
            {
                case MergebotStatus.Running:
                    return "running";
                case MergebotStatus.Stopped:
                    return "stopped";
            }
            return string.Empty;
        }

        public static string NameForStatus(PlugStatus status)
        {
            switch(status)
            {
                case PlugStatus.Connected:
                    return "connected";
                case PlugStatus.NotConnected:
                    return "not connected";
            }

            return string.Empty;
        }

        /// <summary>
        /// Only exactly 1 takes the singular form; 0 gives "0 branches processed today" and 3 gives
        /// "3 branches processed today".
        /// </summary>
        public static string TextForBranchesProcessedToday(int branchesProcessedToday)
        {
            if (branchesProcessedToday == 1)
                return "1 branch processed today";

            return string.Format("{0} branches processed today",
                branchesProcessedToday);
        }

        public static string NameForType(bool isBuiltin)
        {
            return (isBuiltin ? "builtin" : "custom");
        }
    }
}
