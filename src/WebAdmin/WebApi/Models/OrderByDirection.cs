/*
 * Sort direction, serialized as "asc", "desc" or "none"; None is a third choice beside the two
 * directions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum OrderByDirection
    {
        Asc,
        Desc,
        None
    }
}
