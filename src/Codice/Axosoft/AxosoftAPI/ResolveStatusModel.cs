/*
 * Envelope for a status lookup reply, with the status under "data".
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class ResolveStatusModel
    {
        [JsonProperty("data")]
        public ItemStatus Data;
    }
}
