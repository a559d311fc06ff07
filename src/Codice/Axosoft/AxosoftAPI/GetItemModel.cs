/*
 * Envelope for a single-item reply, with the item under "data".
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class GetItemModel
    {
        [JsonProperty("data")]
        public Item Data;
    }
}
