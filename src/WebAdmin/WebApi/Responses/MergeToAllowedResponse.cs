using Newtonsoft.Json;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Responses/MergeToAllowedResponse.cs
namespace WebAdmin.WebApi.Responses
{
    /// <summary>
    /// DisallowNull makes Newtonsoft.Json reject a null Result.
    /// </summary>
    public class MergeToAllowedResponse
    {
        [JsonProperty("result", Required = Required.DisallowNull)]
        public string Result { get; set; }
    }
}
