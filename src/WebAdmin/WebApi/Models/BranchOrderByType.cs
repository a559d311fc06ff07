/*
 * Branch sort keys, serialized as camelCase strings, so LastActivityDate becomes
 * "lastActivityDate".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum BranchOrderByType
    {
        Name,
        CreationDate,
        LastActivityDate
    }
}
