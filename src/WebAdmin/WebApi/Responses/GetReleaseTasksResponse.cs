using Newtonsoft.Json;
using System.Collections.Generic;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Protocol/GuiCommands/GetPlasticReleases.cs
namespace WebAdmin.WebApi.Responses
{
    public class GetReleaseTasksResponse
    {
        /// <summary>
        /// The wire name is fixed as integratedTasks. The list may be null.
        /// </summary>
        [JsonProperty("integratedTasks")]
        public List<string> IntegratedTasks { get; set; }
    }
}
