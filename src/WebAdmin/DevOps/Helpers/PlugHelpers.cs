/*
 * Supplies plug type choices for a select list, along with each type's display name and icon path.
 * The select items reuse NameForPlugType for their text, and any value other than the three listed
 * types gets an empty name and an empty image path.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Rendering;

using Codice.CM.Common.Mount;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Helpers
{
    public static class PlugHelpers
    {
        /// <summary>
        /// Returns the three types in a fixed order and marks as selected the item equal to type;
        /// if type matches none of them, no item is selected.
        /// </summary>
        public static List<SelectListItem> CreateSelectItems(
            PlugType type)
        {
            return new List<SelectListItem>
            {
                BuildTypeItem(PlugType.ContinuousIntegration, type),
                BuildTypeItem(PlugType.IssueTracker, type),
                BuildTypeItem(PlugType.Notifier, type),
            };
        }

        public static string NameForPlugType(PlugType type)
        {
            switch (type)
            {
                case PlugType.ContinuousIntegration:
                    return "Continuous integration";
                case PlugType.IssueTracker:
                    return "Issue tracker";
                case PlugType.Notifier:
                    return "Notifier";
            }
            return string.Empty;
        }

        public static string ImageSrcForPlug(PlugType type)
        {
            switch (type)
            {
                case PlugType.ContinuousIntegration:
                    return "/images/plug-ci-todo.png";
                case PlugType.IssueTracker:
                    return "/images/plug-issue-tracker-todo.png";
                case PlugType.Notifier:
                    return "/images/plug-notifier-todo.png";
            }
            return string.Empty;
        }

        static SelectListItem BuildTypeItem(
            PlugType target, PlugType current)
        {
            // Value holds the enum member name, so a posted value can bind back to PlugType.
            return new SelectListItem()
            {
                Value = target.ToString(),
                Text = NameForPlugType(target),
                Selected = target == current
            };
        }
    }
}
