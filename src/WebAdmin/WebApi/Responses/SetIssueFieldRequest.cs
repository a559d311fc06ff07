using Newtonsoft.Json;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Protocol/GuiCommands/SetIssueField.cs
namespace WebAdmin.WebApi.Responses
{
    public class SetIssueFieldRequest
    {
        /// <summary>
        /// The wire name is fixed as newValue, whatever the property is called.
        /// </summary>
        [JsonProperty("newValue")]
        public string NewValue { get; set; }
    }
}
