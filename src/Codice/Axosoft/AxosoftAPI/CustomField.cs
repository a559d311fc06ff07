/*
 * One custom field definition: Label is what users configure, and Name is the key used in an
 * item's custom_fields.
 */
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class CustomField
    {
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("type")]
        public string Type;

        [JsonProperty("label")]
        public string Label;
    }
}
