/*
 * Label sort keys, serialized as the camelCase strings "name" or "date".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum LabelOrderByType
    {
        Name,
        Date
    }
}
