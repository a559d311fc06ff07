/*
 * Walks a form element tree of the kind ConfigUIBuilder builds and collects each field's value
 * into a ConfigResult keyed by qualified name; ConfigUi.ConfigBuilder then turns that result into
 * stored entries. Inputs give their Value. Comboboxes, bare or inside a selector, give the option
 * at SelectedIndex. Groups recurse with their name added to the prefix.
 */
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Reads the values out of a configuration form. Groups extend the qualified name; selectors
    /// add no name of their own, so their value is keyed by the inner combobox name.
    /// </summary>
    public static class MergebotConfigUIResult
    {
        public static ConfigResult Build(List<object> uiElements)
        {
            ConfigResult result = new ConfigResult();
            Fill(null, uiElements, result);
            return result;
        }

        static void Fill(string parentQualifiedName, List<object> uiElements, ConfigResult result)
        {
            if (uiElements == null)
                return;

            // An element of any other type is skipped and adds no value.
            foreach (object element in uiElements)
            {
                if (element is Input)
                {
                    Input input = (Input)element;
                    // The indexer assignment means a repeated qualified name keeps the last value
                    // met.
                    result.Values[QualifiedName.GetQualifiedName(
                        parentQualifiedName, input.Name)] = input.Value;
                    continue;
                }

                if (element is Combobox)
                {
                    AddComboboxValue(parentQualifiedName, (Combobox)element, result);
                    continue;
                }

                if (element is PlugSelector)
                {
                    AddComboboxValue(
                        parentQualifiedName, ((PlugSelector)element).Combobox, result);
                    continue;
                }

                if (element is UserApiKeySelector)
                {
                    AddComboboxValue(
                        parentQualifiedName, ((UserApiKeySelector)element).Combobox, result);
                    continue;
                }

                // A group adds no value of its own; only the fields inside it do.
                if (element is Group)
                {
                    Group group = (Group)element;
                    Fill(QualifiedName.GetQualifiedName(parentQualifiedName, group.Name),
                        group.UIElements, result);
                }
            }
        }

        /// <summary>
        /// An index outside ValueNames stores an empty value.
        /// </summary>
        static void AddComboboxValue(
            string parentQualifiedName, Combobox combobox, ConfigResult result)
        {
            // The empty string serves both for the leading empty option, index 0 in forms from
            // BuildCombobox, and for an index outside the options, so either way the key is stored
            // with "" rather than left out.
            string value = string.Empty;

            // The checks cover null options and an index below 0 or past the end, for example -1
            // with three options.
            if (combobox.ValueNames != null &&
                combobox.SelectedIndex >= 0 &&
                combobox.SelectedIndex < combobox.ValueNames.Length)
            {
                value = combobox.ValueNames[combobox.SelectedIndex];
            }

            result.Values[QualifiedName.GetQualifiedName(
                parentQualifiedName, combobox.Name)] = value;
        }
    }
}
