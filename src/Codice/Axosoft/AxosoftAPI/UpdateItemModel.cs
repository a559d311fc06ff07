/*
 * Request body for updates: the full item wrapped under "item".
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class UpdateItemModel
    {
        [JsonProperty("item")]
        public Item item;
    }
}
