/*
 * An item as read from the API and written back to it; each field maps to a snake_case JSON
 * member, and UpdateItem serializes the whole object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class Item
    {
        [JsonProperty("id")]
        public int Id;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("description")]
        public string Description;
        [JsonProperty("assigned_to")]
        public User AssignedTo;
        [JsonProperty("status")]
        public ItemStatus Status;
        [JsonProperty("item_type")]
        public string ItemType;
        [JsonProperty("title")]
        public string Title;
        /// <summary>
        /// Starts out empty, so an item whose JSON lacks custom_fields can still be written into.
        /// </summary>
        [JsonProperty("custom_fields")]
        public Dictionary<string, object> CustomFields = new Dictionary<string, object>();
    }
}
