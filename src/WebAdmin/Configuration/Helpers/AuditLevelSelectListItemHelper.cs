/*
 * Builds the audit-level dropdown. CreateSelectItems walks every AuditLevel value and pairs its
 * enum name, used as the posted value, with display text from LevelDescription.GeDescription,
 * marking the current level as selected.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Rendering;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Helpers
{
    public static class AuditLevelSelectListItemHelper
    {
        public static List<SelectListItem> CreateSelectItems(AuditLevel currentLevel)
        {
            var result = new List<SelectListItem>();

            // Enum.GetValues returns the values sorted by their underlying numbers, which sets the
            // option order.
            foreach (AuditLevel level in Enum.GetValues(typeof(AuditLevel)))
            {
                // Value holds the enum name so the posted string binds back to AuditLevel. With
                // currentLevel Level2, only the item whose Value is "Level2" gets Selected true.
                result.Add(new SelectListItem()
                {
                    Value = level.ToString(),
                    Text = LevelDescription.GeDescription(level) ,
                    Selected = currentLevel == level
                });
            }

            return result;
        }
    }

    public static class LevelDescription
    {
        public static string GeDescription(AuditLevel level)
        {
            switch (level)
            {
                case AuditLevel.Level0:
                    return "0. Do not log anything on the audit log";
                case AuditLevel.Level1:
                    return "1. Log deleted objects";
                case AuditLevel.Level2:
                    return "2. Log access denied to objects";
                case AuditLevel.Level3:
                    return "3. Log Added/Edited/Renamed objects";
                case AuditLevel.Level4:
                    return "4. Log read access to revisions";
                // Any value outside the five listed cases becomes an option with empty text.
                default:
                    return string.Empty;
            }
        }
    }
}
