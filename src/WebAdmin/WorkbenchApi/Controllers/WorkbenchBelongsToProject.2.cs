/*
 * Tells whether the text before a workbench name's first '/' exactly equals the project name;
 * "proj/wb" matches "proj", and a name without '/' never matches.
 */
using System;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class WorkbenchBelongsToProject
    {
        internal static bool Check(
            string workbenchName,
            string projectName)
        {
            int slashIndex = workbenchName.IndexOf('/');
            if (slashIndex == -1)
                return false;

            return workbenchName.AsSpan(0, slashIndex).Equals(projectName, StringComparison.Ordinal);
        }
    }
}
