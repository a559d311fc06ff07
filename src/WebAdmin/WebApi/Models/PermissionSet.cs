/*
 * Four integer permission values, granted and denied plus their override counterparts, exchanged
 * under explicit camelCase JSON names.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class PermissionSet
    {
        [JsonProperty("granted")]
        public int Granted { get; set; }
        [JsonProperty("denied")]
        public int Denied { get; set; }
        [JsonProperty("overrideGranted")]
        public int OverrideGranted { get; set; }
        [JsonProperty("overrideDenied")]
        public int OverrideDenied { get; set; }
    }
}
