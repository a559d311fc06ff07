/*
 * Changeset sort keys, serialized as camelCase strings such as "id" or "creationDate".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum ChangesetOrderByType
    {
        Id,
        CreationDate
    }
}
