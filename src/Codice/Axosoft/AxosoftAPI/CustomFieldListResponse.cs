/*
 * Wraps the custom field list found under the reply's "data" member.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Codice.Axosoft.AxosoftAPI
{
    internal class CustomFieldListResponse
    {
        [JsonProperty("data")]
        public List<CustomField> Fields;
    }
}
