/*
 * JSON body wrapping a single MergeRule under the "mergeRule" key, for editing that rule.
 */
using Codice.CM.Server.MergeRules;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class EditMergeRuleRequest
    {
        [JsonProperty("mergeRule")]
        public MergeRule MergeRule { get; set; }
    }
}
