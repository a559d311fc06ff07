/*
 * JSON body wrapping a single MergeRule under the "mergeRule" key, for creating that rule.
 */
using Codice.CM.Server.MergeRules;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class CreateMergeRuleRequest
    {
        [JsonProperty("mergeRule")]
        public MergeRule MergeRule { get; set; }
    }
}
