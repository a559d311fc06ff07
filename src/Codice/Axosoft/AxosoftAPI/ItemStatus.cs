/*
 * Status reference carried by an item: numeric id plus display name.
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class ItemStatus
    {
        [JsonProperty("id")]
        public int Id;
        [JsonProperty("name")]
        public string Name;
    }
}
