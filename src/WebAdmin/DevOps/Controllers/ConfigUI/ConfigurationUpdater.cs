/*
 * Copies posted form values back into a tree of configuration UI elements. UpdateEntry dispatches
 * on the runtime type of each element, and groups recurse with a dotted key prefix. Inputs and
 * comboboxes then look up their own full key in the form. Booleans turn into "yes" or "no", and
 * combobox selections turn into indexes.
 */
using System.Collections.Generic;
using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.ConfigUI
{
    internal static class ConfigurationUpdater
    {
        /// <summary>
        /// Element types not listed here are left unchanged without an error.
        /// </summary>
        internal static void UpdateEntry(
            string prefix, object entry, IDictionary<string, string> form)
        {
            if (entry is Input)
            {
                UpdateInput(prefix, (Input)entry, form);
                return;
            }

            if (entry is Combobox)
            {
                UpdateCombobox(prefix, (Combobox)entry, form);
                return;
            }

            if (entry is Group)
            {
                Group group = (Group)entry;

                foreach (object element in group.UIElements)
                {
                    // Each group adds its name and a dot to the prefix. With prefix "" and group
                    // "A" holding input "B", the key is "A.B", and nested groups keep adding to
                    // it.
                    UpdateEntry(
                        prefix + group.Name + ".", element, form);
                }
                return;
            }

            if (entry is UserApiKeySelector)
            {
                // Selectors add no name of their own. Their inner combobox is looked up with the
                // prefix unchanged.
                UpdateCombobox(
                        prefix,
                        ((UserApiKeySelector)entry).Combobox,
                        form);
                return;
            }

            if (entry is PlugSelector)
            {
                UpdateCombobox(
                        prefix,
                        ((PlugSelector)entry).Combobox,
                        form);
                return;
            }
        }

        static void UpdateInput(
            string prefix, Input input, IDictionary<string, string> form)
        {
            string configOption = prefix + input.Name;

            // A checkbox posts its key only when checked, so presence means "yes" and absence
            // means "no".
            if (input.InputType == InputType.BOOL)
            {
                input.Value = GetBoolValue(form.ContainsKey(configOption));
                return;
            }

            // Non-boolean inputs have to be posted. A missing key throws KeyNotFoundException from
            // the dictionary indexer.
            input.Value = form[configOption];
        }

        static void UpdateCombobox(
            string prefix, Combobox combobox, IDictionary<string, string> form)
        {
            // An option that was not posted falls back to the first entry.
            if (!form.TryGetValue(prefix + combobox.Name, out string selectedOption))
            {
                combobox.SelectedIndex = 0;
                return;
            }

            // A posted value that is not among ValueNames gives -1.
            combobox.SelectedIndex = IndexOf(
                    selectedOption, combobox.ValueNames);
        }

        /// <summary>
        /// Returns the first exact, case-sensitive match, or -1 when there is none.
        /// </summary>
        static int IndexOf(string val, string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == val) return i;
            }
            return -1;
        }

        static string GetBoolValue(bool boolValue)
        {
            if (!boolValue)
                return "no";

            return "yes";
        }
    }
}
