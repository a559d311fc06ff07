using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Type is written and read as its enum name rather than its number.
    /// </summary>
    public record SubscriptionModel(
        [property: JsonConverter(typeof(StringEnumConverter))] SubscriptionTypeEnum Type);
}
