using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.Config
{
    /// <summary>
    /// Applies a patch of profile values over the stored ones, checking the patch against the
    /// profile template.
    /// </summary>
    public static class ConfigMerger
    {
        /// <summary>
        /// Fails, leaving result null, when the patch names a field that is not a field of the
        /// template. Patched values replace the stored ones; the others are kept.
        /// </summary>
        public static bool TryMergeConfig(
            List<TemplateEntry> template,
            List<ConfigEntry> current,
            List<ConfigEntry> patch,
            out List<ConfigEntry> result)
        {
            result = null;

            HashSet<string> fieldNames = new HashSet<string>();
            FillFieldNames(null, template, fieldNames);

            Dictionary<string, string> patchValues = ConfigBuilder.GetValues(patch);

            foreach (string qualifiedName in patchValues.Keys)
            {
                if (!fieldNames.Contains(qualifiedName))
                    return false;
            }

            Dictionary<string, string> merged = ConfigBuilder.GetValues(current);

            foreach (KeyValuePair<string, string> value in patchValues)
                merged[value.Key] = value.Value;

            result = ConfigBuilder.BuildConfig(merged);
            return true;
        }

        static void FillFieldNames(
            string parentQualifiedName,
            List<TemplateEntry> entries,
            HashSet<string> fieldNames)
        {
            if (entries == null)
                return;

            foreach (TemplateEntry entry in entries)
            {
                string qualifiedName = QualifiedName.GetQualifiedName(
                    parentQualifiedName, entry.Name);

                if (ConfigUIBuilder.IsGroupType(entry))
                {
                    FillFieldNames(qualifiedName, entry.Items, fieldNames);
                    continue;
                }

                fieldNames.Add(qualifiedName);
            }
        }
    }
}
