using Newtonsoft.Json;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Protocol/GuiCommands/NewComment.cs
namespace WebAdmin.WebApi.Responses
{
    /// <summary>
    /// Single-string response serialized as value.
    /// </summary>
    public class SingleResponse
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
