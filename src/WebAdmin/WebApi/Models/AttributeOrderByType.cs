/*
 * Attribute sort keys, serialized by Newtonsoft as camelCase strings such as "name" or "date".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum AttributeOrderByType
    {
        Name,
        Date
    }
}
