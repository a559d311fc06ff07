/*
 * Envelope for item search replies: an array under "data".
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class SearchItemModel
    {
        [JsonProperty("data")]
        public Item[] items;
    }
}
