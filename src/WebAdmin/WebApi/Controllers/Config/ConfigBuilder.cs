/*
 * Converts between flat values keyed by qualified name and the nested entry tree, in both
 * directions. BuildConfig walks each key's hierarchical path, reusing or creating a group at each
 * level, then adds the leaf; GetValues walks the tree back through FillValues and joins the names
 * with QualifiedName. Code that edits values flattens with GetValues, changes the dictionary and
 * rebuilds with BuildConfig, as ConfigMerger does.
 */
using System.Collections.Generic;

using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers.Config
{
    /// <summary>
    /// Builds the entry tree from flat values keyed by qualified name: "slack.username" = "jdoe"
    /// becomes a "slack" group holding a "username" leaf.
    /// </summary>
    public static class ConfigBuilder
    {
        public static List<ConfigEntry> BuildConfig(Dictionary<string, string> values)
        {
            List<ConfigEntry> result = new List<ConfigEntry>();

            foreach (KeyValuePair<string, string> value in values)
            {
                // Every element of the path but the last is a group level; the last stands for the
                // leaf itself, which is named from the key.
                List<string> path = QualifiedName.GetHierarchicalQualifiedNames(value.Key);

                // level starts at the top list for each key, so every key is placed from the root
                // down.
                List<ConfigEntry> level = result;

                for (int i = 0; i < path.Count - 1; i++)
                {
                    string groupName = QualifiedName.GetName(path[i]);

                    // Only a group with the same name is reused, since Items must be non-null; a
                    // leaf that shares the name is passed over, so a new group is added beside it.
                    ConfigEntry group = level.Find(
                        entry => entry.Name == groupName && entry.Items != null);

                    if (group == null)
                    {
                        group = new ConfigEntry(groupName, new List<ConfigEntry>());
                        level.Add(group);
                    }

                    level = group.Items;
                }

                // Leaves are added in the dictionary's enumeration order, so siblings appear in
                // the order their keys were met.
                level.Add(new ConfigEntry(QualifiedName.GetName(value.Key), value.Value));
            }

            return result;
        }

        /// <summary>
        /// The inverse of BuildConfig: leaf values keyed by their qualified names, in tree order.
        /// </summary>
        public static Dictionary<string, string> GetValues(List<ConfigEntry> entries)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            FillValues(null, entries, result);
            return result;
        }

        static void FillValues(
            string parentQualifiedName,
            List<ConfigEntry> entries,
            Dictionary<string, string> result)
        {
            // A null list adds nothing, so a null tree flattens to an empty dictionary.
            if (entries == null)
                return;

            foreach (ConfigEntry entry in entries)
            {
                string qualifiedName = QualifiedName.GetQualifiedName(
                    parentQualifiedName, entry.Name);

                // A group's children are flattened under the group's qualified name; any Value set
                // on a group is ignored.
                if (entry.Items != null)
                {
                    FillValues(qualifiedName, entry.Items, result);
                    continue;
                }

                // The indexer assignment lets a later entry with the same qualified name overwrite
                // an earlier one instead of throwing.
                result[qualifiedName] = entry.Value;
            }
        }
    }
}
