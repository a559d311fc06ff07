/*
 * JSON body carrying a whole array of MergeRule objects under the "mergeRules" key.
 */
using Codice.CM.Server.MergeRules;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class SaveMergeRulesRequest
    {
        [JsonProperty("mergeRules")]
        public MergeRule[] MergeRules { get; set; }
    }
}
