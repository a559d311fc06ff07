/*
 * Code review sort keys, serialized as camelCase strings, so ReviewStatus becomes "reviewStatus".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum CodeReviewOrderByType
    {
        Id,
        Created,
        LastUpdated,
        ReviewStatus,
        Title
    }
}
