/*
 * Update request body; [JsonRequired] makes Json.NET reject input without a type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    public record UpdateSubscriptionModel
    {
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public SubscriptionTypeEnum Type { get; init; }
    }
}
