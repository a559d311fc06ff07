using Newtonsoft.Json;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Protocol/GuiCommands/MergeTo.cs
namespace WebAdmin.WebApi.Responses
{
    /// <summary>
    /// Public fields, not properties. Newtonsoft.Json still maps them by their JsonProperty names.
    /// </summary>
    public class MergeToXlinkChangeset
    {
        [JsonProperty("repositoryName")]
        public string RepositoryName;
        [JsonProperty("changesetId")]
        public int ChangesetId;
    }
}
