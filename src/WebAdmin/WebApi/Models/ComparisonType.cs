/*
 * Text comparison modes that choose which of line endings and whitespace to ignore, serialized as
 * camelCase strings such as "ignoreEol".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum ComparisonType
    {
        IgnoreEol,
        IgnoreWhiteSpaces,
        IgnoreEolWhiteSpaces,
        NotIgnore
    }
}
