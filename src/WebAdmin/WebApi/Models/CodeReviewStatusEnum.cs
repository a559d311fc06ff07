/*
 * Code review states, serialized as camelCase strings, so ReworkRequired becomes "reworkRequired".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum CodeReviewStatusEnum
    {
        UnderReview,
        Reviewed,
        ReworkRequired
    }
}
