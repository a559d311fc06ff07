using Newtonsoft.Json;
using System.Collections.Generic;

// This namespace can't be changed for backward compatibility reasons
// See Codice.CM/Services/Api/v2/Protocol/GuiCommands/LaunchPlan.cs
namespace WebAdmin.WebApi.Responses
{
    /// <summary>
    /// Has no JsonProperty names, unlike the neighbouring models, so serialized names follow the
    /// property names.
    /// </summary>
    public class LaunchPlanRequest
    {
        public string ObjectSpec { get; set; }
        public string Comment { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
