/*
 * Parses the Fields mapping setting into From/To pairs; for example "summary->Title|status->State"
 * gives two mappings. The list is built on the first GetFieldsMapping call and cached, so the same
 * builder does not see later changes to the setting.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.IssueTracker.Jira
{
    internal class JiraFieldMappingBuilder
    {
        internal JiraFieldMappingBuilder(IssueTrackerConfiguration config)
        {
            mConfig = config;
        }

        internal List<JiraFieldMapping> GetFieldsMapping()
        {
            if (mFieldsMapping != null)
            {
                return mFieldsMapping;
            }

            mFieldsMapping = new List<JiraFieldMapping>();

            string textMapping = mConfig.GetValue("Fields mapping");

            if (string.IsNullOrEmpty(textMapping))
            {
                return mFieldsMapping;
            }

            string[] aMappings = textMapping.Split(MAPPING_SEPARATOR);

            foreach (string mapping in aMappings)
            {
                JiraFieldMapping newMapping = BuildFieldMapping(mapping);

                if (newMapping == null)
                {
                    continue;
                }

                mFieldsMapping.Add(newMapping);
            }

            return mFieldsMapping;
        }

        static JiraFieldMapping BuildFieldMapping(string textMapping)
        {
            // Entries without "->" are dropped. The text is split at the first "->" and both sides
            // are trimmed, but empty sides are kept.
            int separatorIndex = textMapping.IndexOf(INNER_SEPARATOR);

            if (separatorIndex < 0)
            {
                return null;
            }

            return new JiraFieldMapping
            {
                From = textMapping.Substring(0, separatorIndex).Trim(),
                To = textMapping.Substring(separatorIndex + INNER_SEPARATOR.Length).Trim()
            };
        }

        IssueTrackerConfiguration mConfig;
        /// <summary>
        /// Null until the first GetFieldsMapping call. An empty setting caches an empty list.
        /// </summary>
        List<JiraFieldMapping> mFieldsMapping;

        const char MAPPING_SEPARATOR = '|';
        const string INNER_SEPARATOR = "->";
    }
}
