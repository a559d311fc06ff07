/*
 * JSON response for a merge-to operation. It carries the status written as its enum name, a
 * message, the changeset number, and changesets created in xlinked repositories.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Collections.Generic;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Protocol/GuiCommands/MergeTo.cs
namespace WebAdmin.WebApi.Responses
{
    public class MergeToResponse
    {
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MergeToResultStatus Status { get; set; }

        /// <summary>
        /// With Required.DisallowNull, Json.NET rejects a null message but still allows the key to
        /// be absent.
        /// </summary>
        [JsonProperty("message", Required = Required.DisallowNull)]
        public string Message { get; set; }

        [JsonProperty("changesetNumber")]
        public int ChangesetNumber { get; set; }

        [JsonProperty("xlinkChangesets")]
        public List<MergeToXlinkChangeset> XlinkChangesets { get; set; }
    }
}
