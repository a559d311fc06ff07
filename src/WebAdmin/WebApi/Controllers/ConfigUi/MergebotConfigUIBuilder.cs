/*
 * Packs the three arrays of plug names into a dictionary keyed by plug type and passes everything
 * to ConfigUIBuilder.BuildUI, which builds the mergebot form. The arrays are stored as they are
 * given.
 */
using System.Collections.Generic;

using Codice.CM.Server.Devops;

using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Template;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// The configuration form of a mergebot: its fields may pick user API keys, configured plugs
    /// and user profile fields.
    /// </summary>
    public static class MergebotConfigUIBuilder
    {
        public static List<object> BuildMergebotUI(
            List<TemplateEntry> templateEntries,
            List<ConfigEntry> configEntries,
            List<UserApiKey> apiKeys,
            string[] issueTrackerPlugs,
            string[] continuousIntegrationPlugs,
            string[] notifierPlugs,
            string[] profileFields)
        {
            // These three keys match the only plug types GetPlugType recognizes, so no other key
            // is ever looked up.
            Dictionary<PlugType, string[]> plugsByType = new Dictionary<PlugType, string[]>
            {
                { PlugType.IssueTracker, issueTrackerPlugs },
                { PlugType.ContinuousIntegration, continuousIntegrationPlugs },
                { PlugType.Notifier, notifierPlugs },
            };

            return ConfigUIBuilder.BuildUI(
                templateEntries, configEntries, apiKeys, plugsByType, profileFields);
        }

        /// <summary>
        /// This compares against the same type string that BuildUI matches, so an entry this
        /// accepts for one of the three types is shown as that type's plug selector.
        /// </summary>
        public static bool IsEntryOfPlugType(TemplateEntry entry, PlugType plugType)
        {
            return entry.Type == ConfigUIBuilder.GetPlugEntryType(plugType);
        }
    }
}
