/*
 * Object kinds an attribute applies to, serialized as the camelCase strings "branch", "label" and
 * "changeset".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum AttributeTargetType
    {
        Branch,
        Label,
        Changeset
    }
}
