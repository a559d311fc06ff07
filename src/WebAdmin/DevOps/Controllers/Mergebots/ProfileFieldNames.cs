/*
 * Flattens a template's entries into the qualified names of its fields, walking groups depth-first
 * in template order.
 */
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Template;

using Codice.CM.Server.Devops;
using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class ProfileFieldNames
    {
        internal static List<string> Get(
            List<TemplateEntry> templateEntries)
        {
            List<string> profileFields = new List<string>();

            FillProfileFieldNames(
                null,
                templateEntries,
                profileFields);

            return profileFields;
        }

        /// <summary>
        /// Group entries are not added themselves; a group's qualified name becomes the parent of
        /// its items, so nested fields are qualified by every enclosing group, and top-level
        /// entries start from a null parent.
        /// </summary>
        private static void FillProfileFieldNames(
            string parentQualifiedName,
            List<TemplateEntry> templateEntries,
            List<string> profileFields)
        {
            foreach (TemplateEntry entry in templateEntries)
            {
                string qualifiedName =
                    QualifiedName.GetQualifiedName(
                        parentQualifiedName, entry.Name);

                if (ConfigUIBuilder.IsGroupType(entry))
                {
                    FillProfileFieldNames(
                        qualifiedName,
                        entry.Items,
                        profileFields);

                    continue;
                }

                profileFields.Add(qualifiedName);
            }
        }
    }
}
