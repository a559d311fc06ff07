/*
 * Include options for a workbench search, exchanged in JSON as camelCase strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    /// <summary>
    /// Serialized as "owned" or "all" rather than 0 or 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum FindWorkbenchesIncludeType
    {
        Owned,
        All
    }
}
