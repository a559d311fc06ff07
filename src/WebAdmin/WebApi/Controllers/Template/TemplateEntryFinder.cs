/*
 * Searches a template tree depth-first for the first entry of a given type and reports its dotted
 * qualified name. Entries are checked in list order, and a parent is checked before its children.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Template
{
    internal class TemplateEntryFinder
    {
        internal static bool TryGetEntryByType(
            List<TemplateEntry> templateEntries,
            string entryType,
            out string qualifiedName)
        {
            // For example, if a group "slack" holds an entry of type "email", searching for
            // "email" yields "slack.email".
            FindEntryByName(null, templateEntries, entryType, out qualifiedName);

            // A match whose qualified name is null or empty counts as not found.
            return !string.IsNullOrEmpty(qualifiedName);
        }

        static void FindEntryByName(
            string parentQualifiedName,
            List<TemplateEntry> templateEntries,
            string entryType,
            out string entryQualifiedName)
        {
            entryQualifiedName = null;

            foreach (TemplateEntry entry in templateEntries)
            {
                string entryQualifiedName2 = QualifiedName.GetQualifiedName(
                    parentQualifiedName, entry.Name);

                // Types are compared exactly, with case, and the first match wins, so any later
                // entries of the same type are ignored.
                if (entry.Type == entryType)
                {
                    entryQualifiedName = entryQualifiedName2;
                    return;
                }

                if (entry.Items != null)
                {
                    FindEntryByName(
                        entryQualifiedName2, entry.Items, entryType, out entryQualifiedName);

                    if (entryQualifiedName != null)
                        return;
                }
            }
        }
    }
}
