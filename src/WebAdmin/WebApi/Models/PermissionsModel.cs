/*
 * One user's or group's permissions as arrays of names for each category, serialized with
 * camelCase names.
 */
using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class PermissionsModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Nullable so that a missing flag stays distinct from false.
        /// </summary>
        public bool? IsGroup { get; set; }
        public string[] Granted { get; set; }
        public string[] Denied { get; set; }
        public string[] OverrideGranted { get; set; }
        public string[] OverrideDenied { get; set; }
        public string[] InheritanceGranted { get; set; }
        public string[] InheritanceDenied { get; set; }
    }
}
