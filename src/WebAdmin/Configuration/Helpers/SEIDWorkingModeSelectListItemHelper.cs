/*
 * Builds the list of working modes an administrator can switch to. The current mode is left out,
 * as is any mode that IsConfigurableWorkingMode rejects, and no item is preselected.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Rendering;

using Codice.CM.Common;

namespace WebAdmin.Configuration.Helpers
{
    public static class SEIDWorkingModeSelectListItemHelper
    {
        public static List<SelectListItem> CreateSelectItems(SEIDWorkingMode currentWorkingMode)
        {
            var result = new List<SelectListItem>();

            foreach (SEIDWorkingMode mode in Enum.GetValues(typeof(SEIDWorkingMode)))
            {
                // Example: with LDAPWorkingMode current, the list holds the other five
                // configurable modes, in the order of their underlying values.
                if (mode == currentWorkingMode)
                    continue;

                if (!IsConfigurableWorkingMode(mode))
                    continue;

                result.Add(new SelectListItem()
                {
                    Value = mode.ToString(),
                    Text = SEIDWorkingModeDescription.GetName(mode)
                });
            }

            return result;
        }

        /// <summary>
        /// The accepted set matches the modes that GetName names, so every listed item gets
        /// non-null text.
        /// </summary>
        public static bool IsConfigurableWorkingMode(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                case SEIDWorkingMode.NameIDWorkingMode:
                case SEIDWorkingMode.LDAPWorkingMode:
                case SEIDWorkingMode.ADWorkingMode:
                case SEIDWorkingMode.UPWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    return true;
            }

            return false;
        }
    }
}
