/*
 * Camel-cased request body for updating changes: an optional Resolution choice, a
 * DiscardPendingPublish flag and a VCS token.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateChangesRequest
    {
        public ResolutionType? Resolution { get; set; }

        public bool DiscardPendingPublish { get; set; }

        public string VcsToken { get; set; }

        /// <summary>
        /// Values travel as camel-case strings; for example, KeepVcsChanges becomes
        /// "keepVcsChanges".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public enum ResolutionType
        {
            KeepVcsChanges,
            KeepWorkbenchChanges
        }
    }
}
