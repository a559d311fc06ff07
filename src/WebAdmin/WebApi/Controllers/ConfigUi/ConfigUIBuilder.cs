/*
 * Builds form elements from template entries, walking the template recursively and looking up each
 * field's stored value by qualified name in the flattened configuration. Each entry becomes one
 * element: a Group for group types, a PlugSelector for the three plug types, a UserApiKeySelector,
 * a bare Combobox for profile fields, and an Input for anything else. The form's shape follows the
 * template and not the stored values, so a stored value with no matching template field is left
 * out, and a field with no stored value gets an empty or default value.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Devops;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Builds the form of a plug or mergebot configuration from its template, filled with the
    /// stored values. Template entry types: "group" holds fields in its items; "bool" is a yes/no
    /// field; "password" a hidden text field; "user_api_key" picks a user API key;
    /// "profile_field" picks a field of the user profile; "ci_plug", "issuetracker_plug" and
    /// "notifier_plug" pick a configured plug of that type; any other type is a text field.
    /// </summary>
    public static class ConfigUIBuilder
    {
        /// <summary>
        /// ConfigMerger uses the same check, so the merger and the form agree on which entries are
        /// groups and which are fields.
        /// </summary>
        public static bool IsGroupType(TemplateEntry entry)
        {
            return entry.Type == GROUP_TYPE;
        }

        /// <summary>
        /// Any plug type other than the three listed maps to "mergebot_plug". GetPlugType never
        /// tests for that string, so such an entry falls through to a text input.
        /// </summary>
        public static string GetPlugEntryType(PlugType plugType)
        {
            switch (plugType)
            {
                case PlugType.ContinuousIntegration:
                    return "ci_plug";
                case PlugType.IssueTracker:
                    return "issuetracker_plug";
                case PlugType.Notifier:
                    return "notifier_plug";
                default:
                    return "mergebot_plug";
            }
        }

        internal static List<object> BuildUI(
            List<TemplateEntry> templateEntries,
            List<ConfigEntry> configEntries,
            List<UserApiKey> apiKeys,
            Dictionary<PlugType, string[]> plugsByType,
            string[] profileFields)
        {
            // The tree is flattened once, so each field below is a single dictionary lookup by
            // qualified name.
            Dictionary<string, string> values = Config.ConfigBuilder.GetValues(configEntries);

            return BuildElements(
                null, templateEntries, values, apiKeys, plugsByType, profileFields);
        }

        static List<object> BuildElements(
            string parentQualifiedName,
            List<TemplateEntry> templateEntries,
            Dictionary<string, string> values,
            List<UserApiKey> apiKeys,
            Dictionary<PlugType, string[]> plugsByType,
            string[] profileFields)
        {
            List<object> result = new List<object>();

            if (templateEntries == null)
                return result;

            foreach (TemplateEntry entry in templateEntries)
            {
                string qualifiedName = QualifiedName.GetQualifiedName(
                    parentQualifiedName, entry.Name);

                // TryGetValue leaves value null when nothing is stored under this name.
                values.TryGetValue(qualifiedName, out string value);

                // For a group the looked-up value is unused; its children are built with the
                // group's qualified name as their parent.
                if (IsGroupType(entry))
                {
                    result.Add(new Group
                    {
                        Name = entry.Name,
                        DisplayName = entry.DisplayName,
                        Description = entry.Description,
                        UIElements = BuildElements(
                            qualifiedName, entry.Items, values,
                            apiKeys, plugsByType, profileFields)
                    });
                    continue;
                }

                PlugType? plugType = GetPlugType(entry);

                if (plugType != null)
                {
                    string[] plugs;
                    // A plug type with no entry in the dictionary gets an empty list, so the
                    // selector offers only the empty option.
                    if (!plugsByType.TryGetValue(plugType.Value, out plugs))
                        plugs = new string[0];

                    result.Add(new PlugSelector
                    {
                        PlugType = plugType.Value.ToString(),
                        Combobox = BuildCombobox(entry, value, plugs, plugs)
                    });
                    continue;
                }

                if (entry.Type == USER_API_KEY_TYPE)
                {
                    // A null key list offers only the empty option. Each key's Key is the stored
                    // value, and its Description is the text shown.
                    List<UserApiKey> keys = apiKeys ?? new List<UserApiKey>();

                    result.Add(new UserApiKeySelector
                    {
                        Combobox = BuildCombobox(
                            entry,
                            value,
                            keys.Select(key => key.Key).ToArray(),
                            keys.Select(key => key.Description).ToArray())
                    });
                    continue;
                }

                if (entry.Type == PROFILE_FIELD_TYPE)
                {
                    // A profile field's name is both the stored value and the text shown.
                    string[] fields = profileFields ?? new string[0];
                    result.Add(BuildCombobox(entry, value, fields, fields));
                    continue;
                }

                // The default applies only when value is null, because ?? tests only for null; a
                // stored empty string is kept as it is.
                result.Add(new Input
                {
                    Name = entry.Name,
                    DisplayName = entry.DisplayName,
                    Description = entry.Description,
                    InputType = GetInputType(entry),
                    Value = value ?? GetDefaultValue(entry)
                });
            }

            return result;
        }

        static PlugType? GetPlugType(TemplateEntry entry)
        {
            // Only these three plug types are recognized as plug entries.
            foreach (PlugType plugType in new PlugType[] {
                PlugType.ContinuousIntegration, PlugType.IssueTracker, PlugType.Notifier })
            {
                if (entry.Type == GetPlugEntryType(plugType))
                    return plugType;
            }

            return null;
        }

        /// <summary>
        /// The first option is empty, meaning nothing picked. A stored value that is no longer
        /// among the options leaves the empty option selected.
        /// </summary>
        static Combobox BuildCombobox(
            TemplateEntry entry, string value, string[] valueNames, string[] displayNames)
        {
            // Prepending the empty option shifts every index by one: options "a" and "b" become
            // "", "a", "b", so a stored "b" gives index 2.
            string[] values = new string[] { string.Empty }.Concat(valueNames).ToArray();
            string[] names = new string[] { string.Empty }.Concat(displayNames).ToArray();

            // A stored value that is not among the options makes IndexOf return -1, which is
            // turned into 0, the empty option, below.
            int selectedIndex = string.IsNullOrEmpty(value) ? 0 : System.Array.IndexOf(values, value);

            return new Combobox
            {
                Name = entry.Name,
                DisplayName = entry.DisplayName,
                Description = entry.Description,
                ValueNames = values,
                DisplayNames = names,
                SelectedIndex = selectedIndex < 0 ? 0 : selectedIndex
            };
        }

        static InputType GetInputType(TemplateEntry entry)
        {
            if (entry.Type == BOOL_TYPE)
                return InputType.BOOL;

            if (entry.Type == PASSWORD_TYPE)
                return InputType.PASSWORD;

            return InputType.STRING;
        }

        static string GetDefaultValue(TemplateEntry entry)
        {
            // A yes/no field with nothing stored shows "no".
            return entry.Type == BOOL_TYPE ? "no" : string.Empty;
        }

        const string GROUP_TYPE = "group";
        const string BOOL_TYPE = "bool";
        const string PASSWORD_TYPE = "password";
        const string USER_API_KEY_TYPE = "user_api_key";
        const string PROFILE_FIELD_TYPE = "profile_field";
    }
}
