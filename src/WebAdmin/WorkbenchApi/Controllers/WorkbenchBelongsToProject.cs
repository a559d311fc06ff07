using System;

namespace WebAdmin.WorkbenchApi.Controllers
{
    // Checks that the workbench name starts with the project name
    // followed by '/'.
    internal static class WorkbenchBelongsToProject
    {
        internal static bool Check(string workbenchName, string projectName)
        {
            int separatorIndex = workbenchName.IndexOf('/');

            if (separatorIndex == -1)
                return false;

            // Ordinal, case-sensitive match of the part before the first '/'. "p/a/b" belongs to
            // "p", but "p2/a" does not.
            return workbenchName.AsSpan(0, separatorIndex)
                .Equals(projectName.AsSpan(), StringComparison.Ordinal);
        }
    }
}
