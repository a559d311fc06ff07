/*
 * Collects the plug names a mergebot configuration selects, reading either the UI element tree or
 * the stored JSON. StartConfiguredPlugs in the actions class uses these names to decide which
 * plugs to start.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using WebAdmin.WebApi.Controllers.ConfigUi;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal static class MergebotConfigModelFinder
    {
        /// <summary>
        /// Walks the tree depth-first with an explicit stack. Groups are expanded, plug selectors
        /// are read, and other elements are ignored. Names come out in roughly reverse order, and
        /// empty selections are skipped.
        /// </summary>
        internal static List<string> FindConfiguredPlugs(List<object> configurationFields)
        {
            List<string> configuredPlugs = new List<string>();

            Stack<object> stack = new Stack<object>(configurationFields);

            while (stack.Count > 0)
            {
                object entry = stack.Pop();

                if (entry is PlugSelector)
                {
                    string selectedPlug = GetSelectedPlugName((PlugSelector)entry);

                    if (!string.IsNullOrEmpty(selectedPlug))
                    {
                        configuredPlugs.Add(selectedPlug);
                    }

                    // A selector is a leaf, so nothing beneath it is searched.
                    continue;
                }

                if (entry is Group)
                {
                    foreach (object field in ((Group)entry).UIElements)
                    {
                        stack.Push(field);
                    }
                }
            }

            return configuredPlugs;
        }

        /// <summary>
        /// Only top-level properties are examined, because nothing is pushed after seeding. For
        /// example, {"ci": {"plug": "x"}} yields "x", while a "plug" nested one level deeper is
        /// missed. Unlike the UI variant, empty values are not filtered out.
        /// </summary>
        internal static List<string> FindConfiguredPlugs(JObject configuration)
        {
            List<string> configuredPlugs = new List<string>();

            Stack<JProperty> stack = new Stack<JProperty>(configuration.Properties());

            while (stack.Count > 0)
            {
                JProperty property = stack.Pop();

                JToken jValue = property.Value;

                if (jValue.Type != JTokenType.Object)
                {
                    continue;
                }

                JObject jObject = jValue.Value<JObject>();

                if (!jObject.ContainsKey("plug"))
                {
                    continue;
                }

                configuredPlugs.Add((string)jObject.GetValue("plug"));
            }

            return configuredPlugs;
        }

        /// <summary>
        /// Reads the entry of ValueNames at the combobox's SelectedIndex.
        /// </summary>
        static string GetSelectedPlugName(PlugSelector plugSelector)
        {
            Combobox combobox = plugSelector.Combobox;

            return combobox.ValueNames[combobox.SelectedIndex];
        }
    }
}
