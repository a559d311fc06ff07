/*
 * Builds and splits dot-separated paths that name entries inside a nested template, such as
 * "slack.notifications".
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Template
{
    internal static class QualifiedName
    {
        internal static string GetQualifiedName(string parentQualifiedName, string name)
        {
            // A null parent marks a top-level entry, whose qualified name is just its own name.
            if (parentQualifiedName == null)
            {
                return name;
            }

            return parentQualifiedName + SEPARATOR + name;
        }

        internal static string GetName(string qualifiedName)
        {
            // Only the last dot counts, so "a.b.c" gives "c". A name that itself contains a dot is
            // split as if it were nested.
            int separatorIndex = qualifiedName.LastIndexOf(SEPARATOR);
            if (separatorIndex == -1)
            {
                return qualifiedName;
            }

            return qualifiedName.Substring(separatorIndex + 1);
        }

        /// <summary>
        /// Returns every ancestor path, outermost first. For example, "a.b.c" gives ["a", "a.b",
        /// "a.b.c"]. GetParentQualifiedName returns null once no dot is left, which ends the loop.
        /// </summary>
        internal static List<string> GetHierarchicalQualifiedNames(string qualifiedName)
        {
            List<string> qualifiedNames = new List<string>();
            while (qualifiedName != null)
            {
                qualifiedNames.Insert(0, qualifiedName);
                qualifiedName = GetParentQualifiedName(qualifiedName);
            }

            return qualifiedNames;
        }

        static string GetParentQualifiedName(string qualifiedName)
        {
            int separatorIndex = qualifiedName.LastIndexOf(SEPARATOR);
            if(separatorIndex == -1)
            {
                return null;
            }

            return qualifiedName.Substring(0, separatorIndex);
        }

        const string SEPARATOR = ".";
    }
}
