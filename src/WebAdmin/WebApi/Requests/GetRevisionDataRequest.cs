/*
 * JSON body carrying a list of revision ids under the key revisionIds.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Requests
{
    public class GetRevisionDataRequest
    {
        [JsonProperty("revisionIds")]
        public long[] RevisionIds { get; set; }
    }
}
